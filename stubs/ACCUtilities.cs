// Stand-in for Alririo.CareCenter.ACCUtilities, the suite's utility library: only its debug log,
// which writes each line with the time to the console.
using System;

namespace Alririo.CareCenter.ACCUtilities
{
    public class LogDebug
    {
        public static readonly LogDebug Log = new LogDebug();

        public void i(string message)
        {
            Write("I", message);
        }

        public void e(string message)
        {
            Write("E", message);
        }

        private static void Write(string level, string message)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message);
        }
    }
}
