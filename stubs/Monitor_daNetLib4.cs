// Stand-in for Monitor_daNetLib4, the monitor service's data library: its enums, the plug-in
// settings under HKLM\SOFTWARE\OEM\CareCenter\PLUGIN in the real registry, and the idle check on
// the real processor counter.
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace Monitor_daNetLib4
{
    public class MonitorEnums
    {
        public enum Plugins
        {
            HWMonitor_Smart
        }

        public enum MonitorStatus
        {
            MonitorStopped,
            MonitorStarted
        }

        public enum MonitorRunningStatus
        {
            NotRunning,
            Running
        }

        public enum RegistryValueType
        {
            enString,
            enInt
        }

        public enum SystemLoadingStatus
        {
            Free,
            Busy
        }
    }

    public class MonitorDataHelper
    {
        private const string RegistryRoot = "SOFTWARE\\OEM\\CareCenter\\";

        public MonitorDataHelper(MonitorEnums.Plugins plugin)
        {
        }

        public object GetRegistryKeyValue(string plugin, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryRoot + plugin))
            {
                return (key == null) ? null : key.GetValue(name);
            }
        }

        public void UpdateValue(string plugin, string name, object value, MonitorEnums.RegistryValueType type)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryRoot + plugin))
            {
                if (type == MonitorEnums.RegistryValueType.enInt)
                {
                    key.SetValue(name, (int)value, RegistryValueKind.DWord);
                }
                else
                {
                    key.SetValue(name, value.ToString(), RegistryValueKind.String);
                }
            }
        }
    }

    public class DetectIdle
    {
        // The processor counts as free below this load, in percent.
        private const float FreeLoadPercent = 30;

        public static readonly DetectIdle Inst = new DetectIdle();

        public MonitorEnums.SystemLoadingStatus GetSysLoadingStatus()
        {
            using (PerformanceCounter counter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
            {
                // The first reading only starts the measurement.
                counter.NextValue();
                Thread.Sleep(1000);
                return (counter.NextValue() < FreeLoadPercent) ? MonitorEnums.SystemLoadingStatus.Free : MonitorEnums.SystemLoadingStatus.Busy;
            }
        }
    }
}
