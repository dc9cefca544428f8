using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Library;
using Microsoft.Win32;
using Monitor_daNetLib4;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The tests share Machine.ini, the registry, the log folder and the pipes: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ACtCHWMonitor.Tests
{
    /// <summary>
    /// Every test starts from the default Machine.ini, with no log, isTesting "False" and
    /// SMARTtest off, so the poll timers of plug-ins that earlier tests started keep still.
    /// </summary>
    public abstract class PluginTest
    {
        protected const string LogFolder = "C:\\ProgramData\\Alririo\\CareCenter\\HWM";
        private const string PluginKey = "SOFTWARE\\OEM\\CareCenter\\HWMonitor_Smart";
        private static readonly string s_strMachine = File.ReadAllText(IniFile.MachinePath);

        protected PluginTest()
        {
            File.WriteAllText(IniFile.MachinePath, s_strMachine);
            SetRegistry("SMARTtest", 0);
            SetRegistry("HWMEnable", 1);
            SetRegistry("isTesting", "False");
            DeleteLog();
        }

        /// <summary>
        /// Creates the plug-in and starts it as the host does.
        /// </summary>
        internal static MonitorHWare Start()
        {
            MonitorHWare monitor = new MonitorHWare();
            monitor.StartMonitor();
            monitor.MonitorStatus = MonitorEnums.MonitorStatus.MonitorStarted;
            return monitor;
        }

        protected static void SetMachine(string section, string key, string value)
        {
            IniFile.Write(IniFile.MachinePath, section, key, value);
        }

        /// <summary>
        /// The value in the newest log file, or null.
        /// </summary>
        protected static string Log(string section, string key)
        {
            FileInfo newest = Directory.Exists(LogFolder) ? new DirectoryInfo(LogFolder).GetFiles().OrderByDescending(file => file.LastWriteTime).FirstOrDefault() : null;
            return (newest == null) ? null : IniFile.Read(newest.FullName, section, key);
        }

        /// <summary>
        /// Plug-ins of earlier tests still take the refresh message, so one may be writing the log
        /// while it is deleted: then it tries again.
        /// </summary>
        protected static void DeleteLog()
        {
            for (int attempt = 1; Directory.Exists(LogFolder); attempt++)
            {
                try
                {
                    Directory.Delete(LogFolder, true);
                }
                catch (IOException) when (attempt < 10)
                {
                    Thread.Sleep(200);
                }
            }
        }

        protected static void SetRegistry(string name, object value)
        {
            Registry.SetValue("HKEY_LOCAL_MACHINE\\" + PluginKey, name, value);
        }

        protected static object GetRegistry(string name)
        {
            return Registry.GetValue("HKEY_LOCAL_MACHINE\\" + PluginKey, name, null);
        }

        protected static void DeleteRegistry(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PluginKey))
            {
                key.DeleteValue(name, false);
            }
        }

        /// <summary>
        /// Sends one message line on the named pipe, as the main UI does.
        /// </summary>
        protected static void Send(string pipeName, string message)
        {
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
            {
                client.Connect(5000);
                StreamWriter writer = new StreamWriter(client);
                writer.WriteLine(message);
                writer.Flush();
            }
        }

        /// <summary>
        /// What the plug-ins log while the action runs.
        /// </summary>
        protected static string Logged(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter logged = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(logged));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return logged.ToString();
        }

        protected static void WaitFor(Func<bool> condition, int seconds, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(200);
            }
            Assert.True(condition(), what);
        }
    }

    /// <summary>
    /// Runs a class's tests in the order of their names.
    /// </summary>
    public class ByNameOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name);
        }
    }
}
