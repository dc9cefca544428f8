// Stand-in for MonitorControlLib, the plug-in contract of the suite's monitor service. The host
// sets the monitor status and reads the last running status and parameters a plug-in handed on.
using System.Collections.Generic;
using Alririo.CareCenter.ACCUtilities;
using Monitor_daNetLib4;

namespace MonitorControlLib
{
    public abstract class IMonitorObject
    {
        protected MonitorEnums.MonitorStatus _monitorStatus = MonitorEnums.MonitorStatus.MonitorStopped;

        public MonitorEnums.MonitorStatus MonitorStatus
        {
            get { return _monitorStatus; }
            set { _monitorStatus = value; }
        }

        public MonitorEnums.MonitorRunningStatus LastRunningStatus { get; private set; }

        public List<object> LastParameters { get; private set; }

        public abstract bool StartMonitor();

        public abstract bool StopMonitor();

        public abstract bool UpdateMonitor();

        protected void MonitorIsRunning(List<object> parameters)
        {
            Report(MonitorEnums.MonitorRunningStatus.Running, parameters);
        }

        protected void MonitorIsNotRunning(List<object> parameters)
        {
            Report(MonitorEnums.MonitorRunningStatus.NotRunning, parameters);
        }

        private void Report(MonitorEnums.MonitorRunningStatus status, List<object> parameters)
        {
            LogDebug.Log.i("[Host] " + GetType().Name + " " + status + " " + string.Join(", ", parameters));
            LastParameters = parameters;
            LastRunningStatus = status;
        }
    }
}
