// The example host: does the part of the suite's monitor service that loads a plug-in and no more.
// It creates the IMonitorObject of ACtCHWMonitor.dll, starts it, then reads lines from standard
// input: "update" calls UpdateMonitor, "stop" calls StopMonitor. At the end of input it stops the
// plug-in and exits.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Monitor_daNetLib4;
using MonitorControlLib;

namespace MonitorHost
{
    class Program
    {
        static void Main()
        {
            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ACtCHWMonitor.dll"));
            Type type = plugin.GetTypes().First(t => typeof(IMonitorObject).IsAssignableFrom(t) && !t.IsAbstract);
            IMonitorObject monitor = (IMonitorObject)Activator.CreateInstance(type);
            monitor.StartMonitor();
            monitor.MonitorStatus = MonitorEnums.MonitorStatus.MonitorStarted;

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "update")
                {
                    monitor.UpdateMonitor();
                    monitor.MonitorStatus = MonitorEnums.MonitorStatus.MonitorStarted;
                }
                else if (line.Trim() == "stop")
                {
                    Stop(monitor);
                }
            }
            Stop(monitor);
        }

        static void Stop(IMonitorObject monitor)
        {
            monitor.StopMonitor();
            monitor.MonitorStatus = MonitorEnums.MonitorStatus.MonitorStopped;
        }
    }
}
