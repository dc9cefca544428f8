/*
 * Runs a hardware health plugin that reads firmware status through WMI, writes it to an INI-backed
 * log, and schedules SMART checks on hard disks. The constructor opens two named pipes, chooses
 * between two firmware interfaces by machine type and WMI version, takes a first status snapshot,
 * and reads a registry opt-out for WMI events. StartMonitor continues only if that snapshot found
 * the monitor master supported; it then subscribes to a firmware event or falls back to a
 * 20-second poll, and creates the diagnostic controller whose events drive the test cycle. A run
 * waits for idle, selects the SMART Status Test on non-USB disks, and endTest turns the result
 * into an HDD LED setting and re-arms the period timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO;
using Monitor_daNetLib4;
using Microsoft.Win32;
using MonitorControlLib;
using Alririo.CareCenter.Diagnostic;
using Alririo.CareCenter.ACCEvents;
using Alririo.CareCenter.ACCUtilities;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Management.Instrumentation;
using FullScreenDetector;
using ACCPipes;
using Library;
using System.Timers;

namespace ACtCHWMonitor
{
    /// <summary>
    /// Host-facing plugin: the host drives it through the StartMonitor, UpdateMonitor and
    /// StopMonitor overrides, while pipes, timers, WMI events and diagnostic events call back into
    /// it from their own sources.
    /// </summary>
    class MonitorHWare : IMonitorObject
    {
        /// <summary>
        /// Self-test period timer. Its Elapsed handler is attached only in DiagErrorHandler, which
        /// also sets its interval from the registry "period" value; startTest stops it on entry,
        /// and endTest or a disabled check starts it again.
        /// </summary>
        System.Timers.Timer _timer;
        /// <summary>
        /// Status poll timer, 20 seconds. StartMonitor starts it only when no WMI event watcher
        /// could be started; each tick reloads status only while SMARTtest and HWMEnable are both
        /// nonzero.
        /// </summary>
        System.Timers.Timer _InfoUpdateTimer;
        // MonitorDataHelper
        MonitorDataHelper MDH = new MonitorDataHelper(MonitorEnums.Plugins.HWMonitor_Smart);
        // self-test
        List<MultiDevicesTests> lSpecificTestItems = new List<MultiDevicesTests>() ;
        // Main program full path
        private string _mainProgramNameACC;
        /// <summary>
        /// Candidate paths of the two main executables, built by StartMonitor in the folder one
        /// level above this assembly's folder.
        /// </summary>
        private string _mainProgramNameACtC;
        /// <summary>
        /// Whichever candidate exists, the first one preferred; stays empty when neither exists,
        /// and LaunchMain then starts nothing.
        /// </summary>
        private string _targetName;
        ACCPipes.PipeClient _pipeClient = new ACCPipes.PipeClient();

        // receive Message from main UI
        ACCPipes.PipeServer _pipeServer;
        /// <summary>
        /// Listens on the SMART checkup pipe; its integer messages reach _pipe_ReceiveMessage.
        /// </summary>
        ACCPipes.PipeServer _pipe = new ACCPipes.PipeServer(ACCPipes.PipeServer.PipeServerType.Checkup_SMART);

        /// <summary>
        /// In-process flag, true from the StartTest call in startTest until endTest or StopMonitor.
        /// It is separate from the registry "isTesting" string that startTest polls, and
        /// StopMonitor uses it to decide whether a run must be stopped.
        /// </summary>
        bool isTesting = false;
        /// <summary>
        /// Set true by either loader when the monitor master query returns error code 0. No code
        /// here sets it back to false, and StartMonitor does nothing beyond path setup while it is
        /// false.
        /// </summary>
        bool isBiosSupportHWMonitor = false;
        /// <summary>
        /// Firmware WMI version read once in the constructor. The loader and watcher choice
        /// compares it with 2.81 for Notebook and Tablet and with 6 for Desktop and AIO.
        /// </summary>
        private double WMI_Version = 0;
        /// <summary>
        /// Refreshed at the start of each load; true means drive data comes from firmware drive
        /// queries, false means it comes from HardwareDeviceManager.
        /// </summary>
        bool isSupportNewHWMFunc;

        /// <summary>
        /// True only after a WMI watcher was started; while false, StartMonitor falls back to the
        /// poll timer.
        /// </summary>
        bool isWMIEvtSupport = false;
        /// <summary>
        /// Set from the registry value read in the constructor. When true, the watcher is built but
        /// not started, so isWMIEvtSupport stays false and polling is used instead.
        /// </summary>
        bool isWMIRegKeyEnable = false;

        // integrate all diag functions and supports.
        private DiagnosticController _pDiagnosticController;
        /// <summary>
        /// The controller's full test list, fetched again at each run; only its HardDisk entries
        /// are copied into lSpecificTestItems.
        /// </summary>
        private List<MultiDevicesTests> lAllTestItems;

        /// <summary>
        /// All status, drive and result data is written through this object; the section names are
        /// the device strings below.
        /// </summary>
        ReadWriteIni writeIni = new ReadWriteIni();
        /// <summary>
        /// The active WMI event watcher, or null before StartMonitor, after a registration failure,
        /// or after StopMonitor.
        /// </summary>
        private ManagementEventWatcher wmiWatcher;

        /// <summary>
        /// Firmware access used for the version, option reads and writes, and drive information.
        /// </summary>
        Library.WMIManagementWMI wmimanagementwmi = new Library.WMIManagementWMI();
        #region variable for wmi log
        /// <summary>
        /// Define Device for name
        /// </summary>
        private string HealthMonitorMaster = "System Health Monitor Master";

        /// <summary>
        /// These strings are the INI section names that the loaders and HDDTestResult write; HDDLED
        /// and NvMELED also carry the per-drive keys HDDn, HDDsnn and HDDsizen. Changing one
        /// changes the section that gets written.
        /// </summary>
        private string SysFANLED = "System Fan LED";

        private string CPUFanLED = "CPU Fan LED";

        private string SystemTempLED = "System Temperature LED";

        private string CPUTempLED = "CPU Temperature LED";

        private string MemLED = "Memery LED";

        private string HDDLED = "HDD LED";

        private string NvMELED = "NvME LED";
        #endregion
        /// <summary>
        /// Order matters: the first status snapshot loaded here is what sets
        /// isBiosSupportHWMonitor, which StartMonitor reads later. The poll timer only receives its
        /// interval and handler here and is not started.
        /// </summary>
        public MonitorHWare()
        {
            _timer = new System.Timers.Timer();
            _InfoUpdateTimer = new System.Timers.Timer();
            // Root of the system folder path; for example a system folder of C:\Windows\System32
            // gives "C:\". Appending the separator before taking the root keeps the result a full
            // root path.
            _str_SystemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar);
            // The SMART pipe carries integer messages; a value of 1 stops a running test.
            _pipe.Listen(PipeDef._ACCPipeName_Checkup_SMART);
            _pipe.PipeMessage_Checkup_SMART += new DelegateMessage_Checkup_SMART(_pipe_ReceiveMessage);

            // The UI pipe; of its commands only the refresh button is acted on, in
            // _pipeServer_PipeMessage.
            _pipeServer = new ACCPipes.PipeServer();
            _pipeServer.Listen(PipeDef._ACCPipeName_SystemHealthMonitor);
            _pipeServer.PipeMessage_UI_To_BG += new DelegateMessage_UI_To_BG(_pipeServer_PipeMessage);

            // The version arrives by ref. If the call leaves it at 0, no threshold below is met
            // and the legacy interface is used.
            wmimanagementwmi.WMIGetFunction_BIOSVersion(ref WMI_Version);
            // Picks the generic-method interface when the machine type and version meet a
            // threshold. For example, Notebook at 2.81 uses it, Notebook at 2.8 does not, and
            // Desktop at 5.9 does not; any other machine type always takes the legacy path. The
            // same test appears in the refresh handler, StartMonitor and the poll tick, and all
            // copies must stay in step.
            if (((HardwareDeviceManager.GetMachineType().ToString() == "Notebook") && (WMI_Version >= 2.81)) || ((HardwareDeviceManager.GetMachineType().ToString() == "Tablet") && (WMI_Version >= 2.81)) || ((HardwareDeviceManager.GetMachineType().ToString() == "Desktop") && (WMI_Version >= 6)) || ((HardwareDeviceManager.GetMachineType().ToString() == "AIO") && (WMI_Version >= 6)))
            {
                LoadStatusFromWMI_AlririoGenericMethod();
            }
            else
            {
                LoadStatusFromWMI();
            }

            // 20000 ms is 20 seconds between polls.
            _InfoUpdateTimer.Interval = 20000;
            _InfoUpdateTimer.Elapsed += new System.Timers.ElapsedEventHandler(_InfoUpdateTimer_Elapsed);

            try
            {
                // A missing key or missing value leaves isWMIRegKeyEnable false, so WMI events
                // stay on.
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\OEM\\CareCenter");
                if (key != null)
                {
                    object value = key.GetValue("hwHeahthPullingWMIEvt");
                    if (value != null)
                    {
                        // The (int) cast throws if the value is not a DWORD; the catch below then
                        // logs it and the flag keeps its earlier false.
                        LogDebug.Log.i("[HWMonitorSmart] val=" + (int)value);
                        // Only the value 1 opts out of WMI events; any other number keeps them.
                        if ((int)value == 1)
                        {
                            isWMIRegKeyEnable = true;
                        }
                        else
                        {
                            isWMIRegKeyEnable = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A registry failure is logged and construction continues with events enabled.
                LogDebug.Log.i("[HWMonitorSmart] Initialization: " + ex.ToString());
            }


            LogDebug.Log.i("[HWMonitorSmart] Initialized");
        }

        /// <summary>
        /// Any command other than the refresh command is only logged.
        /// </summary>
        private void _pipeServer_PipeMessage(TransferData args)
        {
            LogDebug.Log.i("[MonitorHWare] [_pipeServer_PipeMessage] args ==> " + args.Command.ToString());

            if (args.Command == ACCPipes.Commands.enClickRefreshButton)
            {
                LogDebug.Log.i("Robin1 LoadStatusFromWMI()");
                // Same interface choice as in the constructor, so a refresh reloads status through
                // the interface in use.
                if (((HardwareDeviceManager.GetMachineType().ToString() == "Notebook") && (WMI_Version >= 2.81)) || ((HardwareDeviceManager.GetMachineType().ToString() == "Tablet") && (WMI_Version >= 2.81)) || ((HardwareDeviceManager.GetMachineType().ToString() == "Desktop") && (WMI_Version >= 6)) || ((HardwareDeviceManager.GetMachineType().ToString() == "AIO") && (WMI_Version >= 6)))
                {
                    LoadStatusFromWMI_AlririoGenericMethod();
                }
                else
                {
                    LoadStatusFromWMI();
                }
            }
        }

        /// <summary>
        /// Restarts monitoring only when the inherited status says it is stopped; otherwise nothing
        /// happens. It returns true in every case.
        /// </summary>
        public override bool UpdateMonitor()
        {
            if (_monitorStatus == MonitorEnums.MonitorStatus.MonitorStopped)
            {
                StartMonitor();
            }
            return true;
        }

        /// <summary>
        /// Start monitoring.
        /// </summary>
        /// <returns></returns>
        public override bool StartMonitor()
        {
            string installPath;
            // Takes the parent of the assembly's folder; for an assembly in D:\App\Plugins the
            // executables are looked for in D:\App.
            installPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            installPath = Directory.GetParent(installPath).FullName;

            _mainProgramNameACC = installPath + "\\" + "CareCenter.exe";
            _mainProgramNameACtC = installPath + "\\" + "ControlCenter.exe";
            _targetName = "";
            // The first executable wins when both exist.
            if (File.Exists(_mainProgramNameACC))
            {
                _targetName = _mainProgramNameACC;
            }
            else if (File.Exists(_mainProgramNameACtC))
            {
                _targetName = _mainProgramNameACtC;
            }

            LogDebug.Log.i("[HWMonitorSmart] isBiosSupportHWMonitor=" + isBiosSupportHWMonitor);
            // Returning true here reports success to the host, but no watcher, poll timer or
            // diagnostic controller is created, so _pDiagnosticController stays null;
            // _pipe_ReceiveMessage and StopMonitor check for that.
            if (isBiosSupportHWMonitor == false)
            {
                return true;
            }
            // The event class watched follows the same interface choice as the status loaders.
            if (((HardwareDeviceManager.GetMachineType().ToString() == "Notebook") && (WMI_Version >= 2.81)) || ((HardwareDeviceManager.GetMachineType().ToString() == "Tablet") && (WMI_Version >= 2.81)) || ((HardwareDeviceManager.GetMachineType().ToString() == "Desktop") && (WMI_Version >= 6)) || ((HardwareDeviceManager.GetMachineType().ToString() == "AIO") && (WMI_Version >= 6)))
            {
                WMIRegisterEvent_AlririoGenericEvent();
            }
            else
            {
                WMIRegisterEvent();
            }
            // Polling is the fallback whenever the watcher was not started, whether because of the
            // registry opt-out or a registration failure.
            if (isWMIEvtSupport == false)
            {
                _InfoUpdateTimer.Start();
            }

            // A new controller per StartMonitor. Within this class a test run starts only through
            // _timer_Elapsed, whose handler DiagErrorHandler attaches when this controller reports
            // a check-by-next-time error.
            _pDiagnosticController = new DiagnosticController();
            _pDiagnosticController.ErrorEvent += new ErrorTypeHandler(DiagErrorHandler);
            _pDiagnosticController.TestProgressEvent += new TestProgressEventHandler(DiagTestProgressHandler);
            _pDiagnosticController.TestAllDoneEvent += new TestAllDoneEventHandler(DiagTestAllDoneHandler);
            _pDiagnosticController.DeviceInfoUpdateEvent += new DeviceInfoUpdateEventArgsHandler(DeviceInfoUpdate);

            LogDebug.Log.i("[HWMonitorSmart] Starts");
            return true;
        }
        /// <summary>
        /// System.Timers raises this on a thread-pool thread, and startTest blocks that thread for
        /// at least three minutes.
        /// </summary>
        void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Timer must be stopped, or it will Elapse again and again till you stop it.
            LogDebug.Log.i("[HWMonitorSmart] timer_Elapsed");
            startTest();
        }
        void _InfoUpdateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Both registry values are cast to int and must be nonzero; for example SMARTtest=1
            // with HWMEnable=0 skips the tick.
            int SmartTesting = (int)MDH.GetRegistryKeyValue(MonitorEnums.Plugins.HWMonitor_Smart.ToString(), "SMARTtest");
            if ((int)MDH.GetRegistryKeyValue(MonitorEnums.Plugins.HWMonitor_Smart.ToString(), "HWMEnable") == 0)
                SmartTesting = 0;
            if (SmartTesting == 0)
                return;

            if (((HardwareDeviceManager.GetMachineType().ToString() == "Notebook") && (WMI_Version >= 2.81)) || ((HardwareDeviceManager.GetMachineType().ToString() == "Tablet") && (WMI_Version >= 2.81)) || ((HardwareDeviceManager.GetMachineType().ToString() == "Desktop") && (WMI_Version >= 6)) || ((HardwareDeviceManager.GetMachineType().ToString() == "AIO") && (WMI_Version >= 6)))
            {
                LoadStatusFromWMI_AlririoGenericMethod();
            }
            else
            {
                LoadStatusFromWMI();
            }
        }

        public override bool StopMonitor()
        {
            // Stopping the self-test timer first keeps it from calling startTest while the
            // controller is being released. The poll timer and the event watcher stop too:
            // StartMonitor starts them again.
            _timer.Stop();
            _InfoUpdateTimer.Stop();
            // The watcher is stopped, disposed and cleared so that a later StartMonitor registers
            // a fresh one.
            if (wmiWatcher != null)
            {
                wmiWatcher.Stop();
                wmiWatcher.Dispose();
                wmiWatcher = null;
            }
            if (_pDiagnosticController != null)
            {
                // Removing with a new delegate works because delegates compare equal when they
                // have the same target and method.
                _pDiagnosticController.ErrorEvent -= new ErrorTypeHandler(DiagErrorHandler);
                _pDiagnosticController.TestProgressEvent -= new TestProgressEventHandler(DiagTestProgressHandler);
                _pDiagnosticController.TestAllDoneEvent -= new TestAllDoneEventHandler(DiagTestAllDoneHandler);
                _pDiagnosticController.DeviceInfoUpdateEvent -= new DeviceInfoUpdateEventArgsHandler(DeviceInfoUpdate);

                // A run in progress is stopped, the registry flag is reset so later wait loops in
                // startTest are not held up, and 100 percent is reported to the host as not
                // running.
                if (isTesting)
                {
                    _pDiagnosticController.StopTest(lSpecificTestItems);
                    MDH.UpdateValue(MonitorEnums.Plugins.HWMonitor_Smart.ToString(), "isTesting", "False", MonitorEnums.RegistryValueType.enString);
                    List<Object> oParaList = new List<Object>();
                    float TestPercentage = 100;
                    oParaList.Add(TestPercentage);
                    MonitorIsNotRunning(oParaList);
                    isTesting = false;
                }
                _pDiagnosticController.Release();
                
            }
            LogDebug.Log.i("[HWMonitorSmart] Stops");

            return true;
        }

        /// <summary>
        /// Runs one SMART check cycle: checks the enable switches, waits for an idle moment, builds
        /// the test list and starts it. The result arrives later through DiagTestProgressHandler
        /// and endTest.
        /// </summary>
        public void startTest()
        {
            // Stopped first so the period cannot fire again during the wait and run; endTest or
            // the disabled branch below restarts it.
            _timer.Stop();
            // This local holds the registry string and hides the field of the same name, which is
            // assigned through this.isTesting further down.
            string isTesting;
            isTesting = (string)MDH.GetRegistryKeyValue(MonitorEnums.Plugins.HWMonitor_Smart.ToString(), "isTesting");
            int SmartTesting = (int)MDH.GetRegistryKeyValue(MonitorEnums.Plugins.HWMonitor_Smart.ToString(), "SMARTtest");
            if ((int)MDH.GetRegistryKeyValue(MonitorEnums.Plugins.HWMonitor_Smart.ToString(), "HWMEnable") == 0)
                SmartTesting = 0;
            if (SmartTesting == 0)
            {
                LogDebug.Log.i("[HWMonitorSmart] SMARTtest or HWMEnable is off");
                // With the check disabled, the timer is re-armed so the switches are checked again
                // after another period.
                _timer.Start();
                return;
            }

            LogDebug.Log.i("[HWMonitorSmart] Waiting for idle");
            // Always sleeps at least once for 180000 ms (3 minutes). It sleeps again while registry
            // isTesting is "True", a full-screen app is on the main display, or the system load is
            // not Free.
            do
            {
                Thread.Sleep(180000);
                isTesting = (string)MDH.GetRegistryKeyValue(MonitorEnums.Plugins.HWMonitor_Smart.ToString(), "isTesting");
            }
            while (isTesting == "True" || FullScreenDetector.CFullScreenDetector.Instance.CurrentAppFullScreenOnMainDisplay() || DetectIdle.Inst.GetSysLoadingStatus() != MonitorEnums.SystemLoadingStatus.Free);

            // Set before the run; while it reads "True", any other wait loop in startTest keeps
            // sleeping.
            MDH.UpdateValue(MonitorEnums.Plugins.HWMonitor_Smart.ToString(), "isTesting", "True", MonitorEnums.RegistryValueType.enString);
           
            // Fetched fresh each run so the list reflects the devices the controller currently
            // reports.
            lAllTestItems = _pDiagnosticController.GetAllTestItems();

            // Only HardDisk entries are kept, and FillHDDTestItems selects what runs on each.
            // lSpecificTestItems is emptied first, so progress and result code read this run alone.
            lSpecificTestItems.Clear();
            for (int i = 0; i < lAllTestItems.Count; i++)
            {
                MultiDevicesTests TestDevices = lAllTestItems[i];
                if (TestDevices.m_strDeviceType != "HardDisk")
                    continue;
                // Marks the chosen items as selected on the entry itself, which is then added to
                // the run list.
                FillHDDTestItems(ref TestDevices);
                lSpecificTestItems.Add(TestDevices);  
            }

            // Set before StartTest so that StopMonitor can stop a run that is still in progress.
            this.isTesting = true;
            LogDebug.Log.i("[HWMonitorSmart] Start Testing");
            _pDiagnosticController.StartTest(lSpecificTestItems);
        }

        #region EventHandler
        /// <summary>
        /// Only the check-by-next-time error type acts; all other error types are ignored.
        /// </summary>
        private void DiagErrorHandler(object source, Alririo.CareCenter.ACCEvents.ErrorEventArgs e)
        {
            if (e.m_enErrorType == Alririo.CareCenter.ACCEvents.ErrorType.ER_CheckByNextTime)
            {
                LogDebug.Log.i("[HWMonitorSmart] Timer Starts");
                // If the period is missing, 24*60*60*1000 = 86,400,000 ms, one day, is stored as
                // an integer and then read back.
                if (MDH.GetRegistryKeyValue(MonitorEnums.Plugins.HWMonitor_Smart.ToString(), "period") == null)
                {
                    MDH.UpdateValue(MonitorEnums.Plugins.HWMonitor_Smart.ToString(), "period", 24 * 60 * 60 * 1000, MonitorEnums.RegistryValueType.enInt);
                }
                // The stored value is cast to int, so it must have been written as an integer.
                _timer.Interval = (int)MDH.GetRegistryKeyValue(MonitorEnums.Plugins.HWMonitor_Smart.ToString(), "period");
                // Each start arms the timer again: the handler is attached once, however often.
                _timer.Elapsed -= new System.Timers.ElapsedEventHandler(_timer_Elapsed);
                _timer.Elapsed += new System.Timers.ElapsedEventHandler(_timer_Elapsed);
                _timer.Start();
            }
        }

        /// <summary>
        /// Sums the per-item progress values returned by UpdateProgress over the run list and
        /// reports the total to the host. For events whose device type is not HardDisk the total
        /// stays 0, and 0 is reported.
        /// </summary>
        private void DiagTestProgressHandler(object source, Alririo.CareCenter.ACCEvents.TestProgressEventArgs e)
        {
            float totalTestProgress = 0;
            List<Object> oParaList;
            if (e.m_strDeviceType == "HardDisk")
            {
                foreach (MultiDevicesTests element in lSpecificTestItems)
                {
                    totalTestProgress += element.UpdateProgress(e.m_strDeviceTypeForMultiDevice
                        , e.m_strFunctionType, e.m_fPercentage, e.m_enTestStatus);
                }
                LogDebug.Log.i("[HWMonitorSmart] totalTestProgress=" + totalTestProgress);
            }
            oParaList = new List<Object>();
            oParaList.Add(totalTestProgress);
            MonitorIsRunning(oParaList);
            // Pauses the controller's event thread for 100 ms after each report.
            Thread.Sleep(100);

            // The run ends only when the sum equals exactly 100; a total such as 99.9 does not
            // call endTest.
            if (totalTestProgress == 100)
            {
                LogDebug.Log.i("[HWMonitorSmart] GetFinalTestResult Finished");
                endTest();
            }
        }

        /// <summary>
        /// Subscribed in StartMonitor but empty, so the end of a run is detected only through
        /// progress reaching 100.
        /// </summary>
        private void DiagTestAllDoneHandler(object source, Alririo.CareCenter.ACCEvents.TestAllDoneEventArgs e)
        {
        }
        /// <summary>
        /// Subscribed in StartMonitor but empty; device information updates are ignored.
        /// </summary>
        private void DeviceInfoUpdate(object source, Alririo.CareCenter.Diagnostic.DeviceInfoUpdateEventArgs e)
        {

        }

        /// <summary>
        /// Message 1 on the SMART pipe stops the running test. Before StartMonitor has created the
        /// controller, or without firmware support, there is none to stop.
        /// </summary>
        private void _pipe_ReceiveMessage(int arg)
        {
            // Any value other than 1 is ignored.
            if (arg == 1 && _pDiagnosticController != null)
            {
                _pDiagnosticController.StopTest(lSpecificTestItems);
            }
        }
        #endregion

        /// <summary>
        /// Finishes a run: clears the registry flag, computes the result, sets the HDD LED when
        /// needed, and re-arms the period timer for the next run.
        /// </summary>
        public void endTest()
        {
            
            // Cleared before anything else, so pending wait loops in startTest may proceed.
            MDH.UpdateValue(MonitorEnums.Plugins.HWMonitor_Smart.ToString(), "isTesting", "False", MonitorEnums.RegistryValueType.enString);
            TestResult finalResult = GetFinalTestResult(lSpecificTestItems);
            LogDebug.Log.i("[HWMonitorSmart] GetFinalTestResult=" + finalResult);
            // Cancel and Passed leave the LED alone. A Warning sets HDDLED_Out to 1 and every
            // other result sets it to 3, matching the "1" and "3" Status values that HDDTestResult
            // writes.
            if (finalResult != TestResult.TR_Cancel && finalResult != TestResult.TR_Passed)
            {
                long retVal = 0;

                   
                if (finalResult == TestResult.TR_Warning)
                {
                    wmimanagementwmi.SetBIOSOption(Library.BIOSOption.HDDLED_Out, 1, ref retVal);
                }
                else
                {
                    wmimanagementwmi.SetBIOSOption(Library.BIOSOption.HDDLED_Out, 3, ref retVal);

                }
            }
            isTesting = false;
            // The next run follows after the interval last set by DiagErrorHandler.
            _timer.Start();
        }

        #region HW Status detect
        /// <summary>
        /// Subscribes to AlririoGenericEvent in root\wmi. The watcher is built even when the
        /// registry opts out, but it is started only when isWMIRegKeyEnable is false. Any failure
        /// leaves wmiWatcher null and isWMIEvtSupport false, which selects polling.
        /// </summary>
        private void WMIRegisterEvent_AlririoGenericEvent()
        {
            LogDebug.Log.i("[HWMonitorSmart] WMIRegisterEvent_AlririoGenericEvent Started");
            try
            {
                // Firmware events are read from the root\wmi namespace.
                ManagementScope scope = new ManagementScope("\\root\\wmi");

                scope.Connect();

                WqlEventQuery query = new WqlEventQuery();
                query.EventClassName = "AlririoGenericEvent";
                // An empty condition subscribes to every event of the class.
                query.Condition = "";
                wmiWatcher = new ManagementEventWatcher(scope, query);
                wmiWatcher.EventArrived
                    += new EventArrivedEventHandler(WaitForWMIEvent_AlririoGenericEvent);
                if (isWMIRegKeyEnable == false)
                {
                    wmiWatcher.Start();
                    isWMIEvtSupport = true;
                    LogDebug.Log.i("[HWMonitorSmart] WMIRegisterEvent_AlririoGenericEvent Finished");
                }
            }
            catch (Exception e)
            {
                wmiWatcher = null;
                LogDebug.Log.e("[HWMonitorSmart] WMIRegisterEvent_AlririoGenericEvent " + e.ToString());
            }
        }

        /// <summary>
        /// Runs on a WMI callback thread. It reads the EventDetail byte array, logs each byte, and
        /// reloads status through the generic-method interface only when the first byte is 1. A
        /// missing property or an empty array throws, and the catch logs it.
        /// </summary>
        private void WaitForWMIEvent_AlririoGenericEvent(object sender, EventArrivedEventArgs e)
        {
            try
            {
                byte[] evtbuf = (byte[])e.NewEvent.Properties["EventDetail"].Value;
                LogDebug.Log.i("[HWM] WMIEvent Get Event:" + evtbuf[0]);
                foreach (byte eventByte in evtbuf)
                {
                    LogDebug.Log.i("[HWM] WMIEvent=" + eventByte);
                }
                if (evtbuf[0] == 1)
                {
                    LogDebug.Log.i("[HWM] WMIEvent[0]");
                    LoadStatusFromWMI_AlririoGenericMethod();
                }
            }
            catch (Exception ex)
            {
                LogDebug.Log.e("[HWMonitorSmart] WaitForWMIEvent_AlririoGenericEvent " + ex.ToString());
            }

        }

        /// <summary>
        /// Legacy counterpart of the generic-event registration: it watches APGeEvent instead,
        /// follows the same opt-out rule, and sets the same fields.
        /// </summary>
        private void WMIRegisterEvent()
        {
            LogDebug.Log.i("[HWMonitorSmart] WMIRegisterEvent Started");
            try
            {
                ManagementScope scope = new ManagementScope("\\root\\wmi");

                scope.Connect();

                WqlEventQuery query = new WqlEventQuery();
                query.EventClassName = "APGeEvent";
                query.Condition = "";
                wmiWatcher = new ManagementEventWatcher(scope, query);
                wmiWatcher.EventArrived
                    += new EventArrivedEventHandler(WaitForWMIEvent);
                if (isWMIRegKeyEnable == false)
                {
                    wmiWatcher.Start();
                    isWMIEvtSupport = true;
                    LogDebug.Log.i("[HWMonitorSmart] WMIRegisterEvent Finished");
                }
            }
            catch (Exception e)
            {
                wmiWatcher = null;
                LogDebug.Log.e("[HWMonitorSmart] WMIRegisterEvent " + e.ToString());
            }
        }

        /// <summary>
        /// Legacy counterpart of the generic event handler: the first byte equal to 1 triggers
        /// LoadStatusFromWMI.
        /// </summary>
        private void WaitForWMIEvent(object sender, EventArrivedEventArgs e)
        {
            try
            {
                byte[] evtbuf = (byte[])e.NewEvent.Properties["EventDetail"].Value;
                LogDebug.Log.i("[HWM] WMIEvent Get Event:" + evtbuf[0]);
                foreach (byte eventByte in evtbuf)
                {
                    LogDebug.Log.i("[HWM] WMIEvent=" + eventByte);
                }
                if (evtbuf[0] == 1)
                {
                    LogDebug.Log.i("[HWM] WMIEvent[0]");
                    LoadStatusFromWMI();
                }
            }
            catch (Exception ex)
            {
                LogDebug.Log.e("[HWMonitorSmart] WaitForWMIEvent " + ex.ToString());
            }

        }
        #endregion

        #region result calculate

        /// <summary>
        /// Returns the result of the first HardDisk entry and ignores any later ones; returns
        /// TR_NoError when the list has no HardDisk entry. Since startTest adds only HardDisk
        /// entries, this is normally the first element.
        /// </summary>
        public TestResult GetFinalTestResult(List<MultiDevicesTests> testList)
        {
            TestResult result = TestResult.TR_NoError;
            // now, only support HDD.
            foreach (MultiDevicesTests element in testList)
            {
                if (element.m_strDeviceType != "HardDisk")
                {
                    continue;
                }
                return HDDTestResult(element); 
            }
            return result;

        }

        /// <summary>
        /// FromSMART is set to 1 before any result is known. loadHDDindex must run before
        /// findHDDindex, which reads HDDsnList.
        /// </summary>
        private TestResult HDDTestResult(MultiDevicesTests input)
        {
            // Marks the HDD section as SMART-derived; both loaders write "0" here when they
            // refresh drive data.
            writeIni.WriteIni_WMILog(HDDLED, "FromSMART", "1");

            // Reloads the slot serials each time, so they match the latest drive list the loaders
            // wrote.
            loadHDDindex();

            // Each drive's result starts at TR_Warning, and every selected item that converts to
            // something else overwrites it, so the drive's last non-warning item wins. The run's
            // result follows the same rule, except that a bad drive keeps the run bad.
            TestResult result = TestResult.TR_Warning;
            // Becomes true when any selected item exists on any device.
            bool isTest = false;
            foreach (DeviceTests device in input.m_lDeviceList)
            {
                LogDebug.Log.i("[HWMonitorSmart] HDDTestResult device=" + device.m_strDeviceTypeForMulitDevice);
                // Worked example: items Passed, Warning, Bad on one drive give Passed, then no
                // change, then Bad, so the drive and the run are Bad. A second drive with only
                // Passed ends as Passed, while the run stays Bad.
                TestResult deviceResult = TestResult.TR_Warning;

                
                foreach (TestItem item in device.m_lTestItemList)
                {

                    if (item.m_bSelectStatus == false) continue;
                    isTest = true;
                    TestResult itemResult = resultConvert(item);
                    if (itemResult != TestResult.TR_Warning)
                    {
                        deviceResult = itemResult;
                        if (result != TestResult.TR_Bad)
                            result = itemResult;
                    }
                    LogDebug.Log.i("    [HWMonitorSmart] TestItem=" + item.m_strOptionName + " result=" + itemResult);
                }

                // Per-drive results are written only for Warning or Bad; for example, a Bad drive
                // whose serial sits in slot 2 gets key "HDD2res" set to the enum name.
                if (deviceResult == TestResult.TR_Warning || deviceResult == TestResult.TR_Bad)
                {
                    foreach (DiagDeviceInfo info in device.m_lDeviceInfo)
                    {
                        if (info.m_key == DiagDeviceInfo.Key.SerialNumber)
                        {
                            // Only the first SerialNumber entry is used; a serial found in no slot
                            // writes nothing for that drive.
                            int index = findHDDindex(info.m_value);
                            if(index == -1)
                                break;
                            writeIni.WriteIni_WMILog(HDDLED, "HDD" + index + "res", deviceResult.ToString());
                            break;
                        }
                    }
                }
            }
            // With nothing selected the run counts as cancelled, Status is not written, and
            // endTest leaves the LED unchanged.
            if (!isTest)
            {
                return TestResult.TR_Cancel;
            }

            // Status is written only for a warning ("1") or a bad result ("3").
            if (result == TestResult.TR_Warning || result == TestResult.TR_Bad)
                writeIni.WriteIni_WMILog(HDDLED, "Status", (result == TestResult.TR_Warning) ? "1" : "3");
            return result;
        }

        /// <summary>
        /// Serial numbers from slots 1 to 6, filled by loadHDDindex and read by findHDDindex; null
        /// until the first load.
        /// </summary>
        private string[] HDDsnList;

        /// <summary>
        /// Reads drive serial numbers from INI slots 1 to 6 into positions 0 to 5. HDDsn is reused,
        /// so a slot the reader leaves untouched keeps the previous slot's value.
        /// </summary>
        private void loadHDDindex()
        {

            HDDsnList = new string[6];
            string HDDsn = "";
            for (int j = 1; j <= 6; j++)
            {
                // Slot j is read into HDDsn and then copied into position j-1.
                writeIni.GetHDDfromIni(ref HDDsn, j, 1);
                HDDsnList[j - 1] = HDDsn;

            }
        }

        /// <summary>
        /// Returns the 1-based slot, 1 to 6, whose stored serial number equals serialNumber, or -1
        /// when none match.
        /// </summary>
        private int findHDDindex(string serialNumber)
        {
            int i;
            bool found = false;
            // On a match the loop breaks with i at the matching slot; for example, a serial stored
            // in position 1 returns 2.
            for (i = 1; i <= 6; i++)
            {
                if (serialNumber == HDDsnList[i-1])
                {
                    found = true;
                    break;
                }
            }
            if (found)
                return i;
            else
                return -1;
        }

        /// <summary>
        /// Maps a raw item result to Passed, Cancel, Bad or Warning: NoError and Passed become
        /// Passed; Fail, NotTest and Bad become Bad; anything else becomes Warning. NotTest
        /// therefore counts as a failure.
        /// </summary>
        private TestResult resultConvert(TestItem ti)
        {
            TestResult result = TestResult.TR_Warning;
            if (ti.m_enTestResult == TestResult.TR_NoError ||
                ti.m_enTestResult == TestResult.TR_Passed)
            {
                result = TestResult.TR_Passed;
            }
            else if (ti.m_enTestResult == TestResult.TR_Cancel)
            {
                result = TestResult.TR_Cancel;
            }
            else if (ti.m_enTestResult == TestResult.TR_Fail ||
                ti.m_enTestResult == TestResult.TR_NotTest ||
                ti.m_enTestResult == TestResult.TR_Bad)
            {
                result = TestResult.TR_Bad;
            }
            return result;
        }

        /// <summary>
        /// Option names compared with TestItem.m_strOptionName.
        /// </summary>
        private const string HDD_SMART_SELF_TEST = "SMART SelfTest";
        private const string HDD_SMART_STATUS_TEST = "SMART Status Test";
        private const string HDD_SMART_THRESHOLD_TEST = "SMART Threshold Test";
        private const string HDD_RANDOM_SEEK_TEST = "Random Seek Test";
        private const string HDD_SMART_WEAR_LEVEL_TEST = "SMART Wear Level Test";
        /// <summary>
        /// Selects the SMART Status Test on each device that supports it and is not on USB. It only
        /// sets selections, so items already selected elsewhere stay selected.
        /// </summary>
        private void FillHDDTestItems(ref MultiDevicesTests input)
        {
            
            foreach (DeviceTests device in input.m_lDeviceList)
            {
                bool isUSB = false;
                foreach (DiagDeviceInfo info in device.m_lDeviceInfo)
                {
                    // Only the first StorageInterface entry counts, and only an exact "USB" marks
                    // the device as USB.
                    if (info.m_key == DiagDeviceInfo.Key.StorageInterface)
                    {
                        if (info.m_value.Equals("USB"))
                        {
                            isUSB = true;
                        }
                        break;
                    }
                }
                foreach (TestItem item in device.m_lTestItemList)
                {
                    string itemName = item.m_strOptionName;

                    if (itemName == HDD_SMART_STATUS_TEST && item.m_bIsSupport == true && !isUSB)
                        item.m_bSelectStatus = true;
                }
            }
        }
        #endregion
        #region HDD index function
        void NPI_BalloonClick(object sender, System.EventArgs e)
        {
            LaunchMain();
        }

        void NPI_ToastClick(object sender, System.EventArgs e)
        {
            LaunchMain();
        }

        /// <summary>
        /// Starts the main program with the "FromNotification" argument; does nothing when
        /// StartMonitor found no executable or has not yet run.
        /// </summary>
        void LaunchMain()
        {
            if (_targetName != "")
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(_targetName);
                startInfo.Arguments = "FromNotification";
                Process.Start(startInfo);
            }

        }
        /// <summary>
        /// Legacy status snapshot: trims the log folder, resets drive data, records each firmware
        /// LED option, then writes the drive list either from firmware drive queries or from
        /// HardwareDeviceManager. Its master query is what sets isBiosSupportHWMonitor.
        /// </summary>
        void LoadStatusFromWMI()
        {
            LogDebug.Log.i("Robin2 start");
            isSupportNewHWMFunc = wmimanagementwmi.IsSupportGetHardDriveInfo();
            LogDebug.Log.i("[HWMonitor] .IsSupportGetHardDriveInfo = " + isSupportNewHWMFunc);


            string writepath = "C:\\ProgramData\\Alririo\\CareCenter\\HWM";
            if (!Directory.Exists(writepath))
            {
                Directory.CreateDirectory(writepath);
            }
            // Keeps the 31 newest top-level files. For example, with 35 files the 4 oldest by last
            // write time are deleted; with exactly 31 files Skip leaves nothing to delete.
            if (Directory.GetFiles(writepath, "*", SearchOption.TopDirectoryOnly).Length >= 31)
            {
                // delete file 31 and older
                foreach (FileInfo file in new DirectoryInfo(writepath).GetFiles().OrderByDescending(x => x.LastWriteTime).Skip(31))
                    file.Delete();

            }
            int state = 0;
            long errorcode = 0;
            long status = 0;

            // Drive data is reset before the new snapshot is written.
            writeIni.ResetDriveData();
            writeIni.WriteIni_WMILog("General", "Time", DateTime.Now.ToString());

            // state, errorcode and status are reused for each call; CheckHWStatusFromWMI resets
            // them before every read, so only the master call's errorcode is checked here.
            CheckHWStatusFromWMI(BIOSOption.HWMonitorMaster, ref state, ref errorcode, ref status);
            if (errorcode == 0)
            {
                isBiosSupportHWMonitor = true;
            }

            CheckHWStatusFromWMI(BIOSOption.SysFanLED_Out, ref state, ref errorcode, ref status);
            CheckHWStatusFromWMI(BIOSOption.CPUFanLED_Out, ref state, ref errorcode, ref status);
            CheckHWStatusFromWMI(BIOSOption.SystemTempLED_Out, ref state, ref errorcode, ref status);
            CheckHWStatusFromWMI(BIOSOption.CPUTempLED_Out, ref state, ref errorcode, ref status);
            CheckHWStatusFromWMI(BIOSOption.MemoryLED_Out, ref state, ref errorcode, ref status);
            CheckHWStatusFromWMI(BIOSOption.HDDLED_Out, ref state, ref errorcode, ref status);

            // The NvMe LED is queried only when firmware drive queries are supported.
            if (isSupportNewHWMFunc)
            {
                CheckHWStatusFromWMI(BIOSOption.NvMELED_Out, ref state, ref errorcode, ref status);
            }

            LogDebug.Log.i("[HWMonitor] isSupportNewHWMFunc:"+isSupportNewHWMFunc);
            if (isSupportNewHWMFunc)
            {
                // index compacts the list: if only drive indexes 1 and 3 answer, they are written
                // as HDD1 and HDD2.
                int index = 0;
                long driverErrorCode = -1;
                for (int driveIndex = 1; driveIndex <= 6; driveIndex++)
                {
                    string aliasname = string.Empty;
                    string serialnumber = string.Empty;
                    int size = 0;
                    driverErrorCode = -1;
                    if (wmimanagementwmi.GetHardDriveInfo(driveIndex, ref driverErrorCode, ref aliasname, ref serialnumber, ref size))
                    {
                        LogDebug.Log.i("[HWMonitor] [GetHardDriveInfo] errorcode=0x" + driverErrorCode.ToString("X") + "\tModelName=" + aliasname + "\tSN=" + serialnumber + "\tSize=" 
                            + size);
                        writeIni.WriteIni_WMILog(HDDLED, "HDD" + (index + 1), aliasname);
                        writeIni.WriteIni_WMILog(HDDLED, "HDDsn" + (index + 1), serialnumber);
                        writeIni.WriteIni_WMILog(HDDLED, "HDDsize" + (index + 1), size + "GB");
                        index++;
                    }
                }

                int nvmeIndex = 0;
                // Indexes 161 to 164 are probed separately, and drives found there go to the NvMe
                // section with their own compact numbering.
                for (int driveIndex = 161; driveIndex <= 164; driveIndex++)
                {
                    string aliasname = string.Empty;
                    string serialnumber = string.Empty;
                    int size = 0;
                    driverErrorCode = -1;
                    if (wmimanagementwmi.GetHardDriveInfo(driveIndex, ref driverErrorCode, ref aliasname, ref serialnumber, ref size))
                    {
                        LogDebug.Log.i("[HWMonitor] [GetHardDriveInfo] errorcode=0x" + driverErrorCode.ToString("X") + "\tModelName=" + aliasname + "\tSN=" + serialnumber + "\tSize=" 
                            + size);
                        writeIni.WriteIni_WMILog(NvMELED, "HDD" + (nvmeIndex + 1), aliasname);
                        writeIni.WriteIni_WMILog(NvMELED, "HDDsn" + (nvmeIndex + 1), serialnumber);
                        writeIni.WriteIni_WMILog(NvMELED, "HDDsize" + (nvmeIndex + 1), size + "GB");
                        nvmeIndex++;
                    }
                }
                writeIni.WriteIni_WMILog(HDDLED, "FromSMART", "0");
                writeIni.WriteIni_WMILog(NvMELED, "FromSMART", "0");
            }
            else
            {
                // Fallback: clears 20 HDD slots, then writes each non-USB drive under its position
                // in hardDrives, so a skipped drive leaves a gap; for example [SATA, USB, SATA]
                // gives HDD1 and HDD3.
                List<HardwareDeviceManager.HardDriveName> hardDrives = new List<HardwareDeviceManager.HardDriveName>();
                HardwareDeviceManager.GetDeviceHardDrive(ref hardDrives, true);
                for (int i = 0; i < 20; i++)
                {
                    writeIni.WriteIni_WMILog(HDDLED, "HDD" + (i + 1), null);
                    writeIni.WriteIni_WMILog(HDDLED, "HDDsn" + (i + 1), null);
                    writeIni.WriteIni_WMILog(HDDLED, "HDDsize" + (i + 1), null);
                }
                for (int hddindex = 0; hddindex < hardDrives.Count; hddindex++)
                {
                    // A drive is skipped when its type is exactly "USB" or its model name contains
                    // "USB".
                    if (hardDrives[hddindex].HardDriveType != "USB" && !hardDrives[hddindex].HardModelName.Contains("USB"))
                    {
                        LogDebug.Log.i("[HWMonitor] HardModelName:" + hardDrives[hddindex].HardModelName);
                        LogDebug.Log.i("[HWMonitor] HardDeviceName:" + hardDrives[hddindex].HardDeviceName);
                        writeIni.WriteIni_WMILog(HDDLED, "HDD" + (hddindex + 1), hardDrives[hddindex].HardModelName);
                        writeIni.WriteIni_WMILog(HDDLED, "HDDsn" + (hddindex + 1), hardDrives[hddindex].HardDriveSN);
                        writeIni.WriteIni_WMILog(HDDLED, "HDDsize" + (hddindex + 1), hardDrives[hddindex].HardDriveSize);
                    }
                }
                writeIni.WriteIni_WMILog(HDDLED, "FromSMART", "0");
            }

            LogDebug.Log.i("Robin3 finish");
        }
        //if bios support AlririoGeneralFun
        void LoadStatusFromWMI_AlririoGenericMethod()
        {
            // Same as LoadStatusFromWMI except that it reads options through the generic method,
            // also queries the NvMe LED on Notebook and Tablet, and in the fallback path moves an
            // NVMe drive into the NvMe section.
            LogDebug.Log.i("LoadStatusFromWMI_AlririoGenericMethod start");
            isSupportNewHWMFunc = wmimanagementwmi.IsSupportGetHardDriveInfo();
            LogDebug.Log.i("[HWMonitor] .IsSupportGetHardDriveInfo = " + isSupportNewHWMFunc);


            string writepath = "C:\\ProgramData\\Alririo\\CareCenter\\HWM";
            if (!Directory.Exists(writepath))
            {
                Directory.CreateDirectory(writepath);

            }
            if (Directory.GetFiles(writepath, "*", SearchOption.TopDirectoryOnly).Length >= 31)
            {
                // delete file 31 and older
                foreach (FileInfo file in new DirectoryInfo(writepath).GetFiles().OrderByDescending(x => x.LastWriteTime).Skip(31))
                    file.Delete();

            }

            int state = 0;
            long errorcode = 0;
            long status = 0;

            writeIni.ResetDriveData();
            writeIni.WriteIni_WMILog("General", "Time", DateTime.Now.ToString());

            CheckHWStatusFromWMI_AlririoGenericMethod(BIOSOption_AlririoGenericMethod.HWMonitorMaster, ref state, ref errorcode, ref status);
            if (errorcode == 0)
            {
                isBiosSupportHWMonitor = true;
            }

            CheckHWStatusFromWMI_AlririoGenericMethod(BIOSOption_AlririoGenericMethod.SysFanLED_Out, ref state, ref errorcode, ref status);
            CheckHWStatusFromWMI_AlririoGenericMethod(BIOSOption_AlririoGenericMethod.CPUFanLED_Out, ref state, ref errorcode, ref status);
            CheckHWStatusFromWMI_AlririoGenericMethod(BIOSOption_AlririoGenericMethod.SystemTempLED_Out, ref state, ref errorcode, ref status);
            CheckHWStatusFromWMI_AlririoGenericMethod(BIOSOption_AlririoGenericMethod.CPUTempLED_Out, ref state, ref errorcode, ref status);
            CheckHWStatusFromWMI_AlririoGenericMethod(BIOSOption_AlririoGenericMethod.MemoryLED_Out, ref state, ref errorcode, ref status);
            CheckHWStatusFromWMI_AlririoGenericMethod(BIOSOption_AlririoGenericMethod.HDDLED_Out, ref state, ref errorcode, ref status);


            // The NvMe LED is read when firmware drive queries are supported or the machine is a
            // Notebook or Tablet.
            if (isSupportNewHWMFunc || (HardwareDeviceManager.GetMachineType().ToString() == "Notebook") || (HardwareDeviceManager.GetMachineType().ToString() == "Tablet"))
            {
                CheckHWStatusFromWMI_AlririoGenericMethod(BIOSOption_AlririoGenericMethod.NvMELED_Out, ref state, ref errorcode, ref status);
            }

            LogDebug.Log.i("[HWMonitor] isSupportNewHWMFunc:" + isSupportNewHWMFunc);
            if (isSupportNewHWMFunc)
            {
                int index = 0;
                long driverErrorCode = -1;
                for (int driveIndex = 1; driveIndex <= 6; driveIndex++)
                {
                    string aliasname = string.Empty;
                    string serialnumber = string.Empty;
                    int size = 0;
                    driverErrorCode = -1;
                    if (wmimanagementwmi.GetHardDriveInfo(driveIndex, ref driverErrorCode, ref aliasname, ref serialnumber, ref size))
                    {
                        LogDebug.Log.i("[HWMonitor] [GetHardDriveInfo] errorcode=0x" + driverErrorCode.ToString("X") + "\tModelName=" + aliasname + "\tSN=" + serialnumber + "\tSize="
                            + size);
                        writeIni.WriteIni_WMILog(HDDLED, "HDD" + (index + 1), aliasname);
                        writeIni.WriteIni_WMILog(HDDLED, "HDDsn" + (index + 1), serialnumber);
                        writeIni.WriteIni_WMILog(HDDLED, "HDDsize" + (index + 1), size + "GB");
                        index++;
                    }
                }

                int nvmeIndex = 0;
                for (int driveIndex = 161; driveIndex <= 164; driveIndex++)
                {
                    string aliasname = string.Empty;
                    string serialnumber = string.Empty;
                    int size = 0;
                    driverErrorCode = -1;
                    if (wmimanagementwmi.GetHardDriveInfo(driveIndex, ref driverErrorCode, ref aliasname, ref serialnumber, ref size))
                    {
                        LogDebug.Log.i("[HWMonitor] [GetHardDriveInfo] errorcode=0x" + driverErrorCode.ToString("X") + "\tModelName=" + aliasname + "\tSN=" + serialnumber + "\tSize="
                            + size);
                        writeIni.WriteIni_WMILog(NvMELED, "HDD" + (nvmeIndex + 1), aliasname);
                        writeIni.WriteIni_WMILog(NvMELED, "HDDsn" + (nvmeIndex + 1), serialnumber);
                        writeIni.WriteIni_WMILog(NvMELED, "HDDsize" + (nvmeIndex + 1), size + "GB");
                        nvmeIndex++;
                    }
                }
                writeIni.WriteIni_WMILog(HDDLED, "FromSMART", "0");
                writeIni.WriteIni_WMILog(NvMELED, "FromSMART", "0");
            }
            else
            {
                List<HardwareDeviceManager.HardDriveName> hardDrives = new List<HardwareDeviceManager.HardDriveName>();
                HardwareDeviceManager.GetDeviceHardDrive(ref hardDrives, true);
                for (int i = 0; i < 20; i++)
                {
                    writeIni.WriteIni_WMILog(HDDLED, "HDD" + (i + 1), null);
                    writeIni.WriteIni_WMILog(HDDLED, "HDDsn" + (i + 1), null);
                    writeIni.WriteIni_WMILog(HDDLED, "HDDsize" + (i + 1), null);
                }

                // Unlike the legacy fallback, hddindex compacts the HDD slots, so skipped USB
                // drives leave no gap.
                int hddindex = 0;
                int nvmeIndex = 0;
                for (int i = 0; i < hardDrives.Count; i++)
                {
                    if (hardDrives[i].HardDriveType != "USB" && !hardDrives[i].HardModelName.Contains("USB"))
                    {
                        LogDebug.Log.i("[HWMonitor] HardModelName:" + hardDrives[i].HardModelName);
                        LogDebug.Log.i("[HWMonitor] HardDeviceName:" + hardDrives[i].HardDeviceName);

                        //Move nvme device into NvME writeini.
                        if (nvmeIndex == 0)
                        {
                            for (int driveIndex = 0; driveIndex < 20; driveIndex++)
                            {
                                string hddDeviceNameFromAD = string.Empty;
                                string hddDeviceSnFromAD = string.Empty;
                                // Reads entries 1 to 20 into the name and serial variables using
                                // the field selectors 2 and 3.
                                writeIni.GetDriveInfo_ADS(ref hddDeviceNameFromAD, driveIndex + 1, 2);
                                writeIni.GetDriveInfo_ADS(ref hddDeviceSnFromAD, driveIndex + 1, 3);
                                // Matches when the name equals "nvme" ignoring case and the serial
                                // equals this drive's serial.
                                if (hddDeviceNameFromAD.ToLower().Equals("nvme")&&hardDrives[i].HardDriveSN.Equals(hddDeviceSnFromAD))
                                {
                                    writeIni.WriteIni_WMILog(NvMELED, "HDD" + (nvmeIndex + 1), hardDrives[i].HardModelName);
                                    writeIni.WriteIni_WMILog(NvMELED, "HDDsn" + (nvmeIndex + 1), hardDrives[i].HardDriveSN);
                                    writeIni.WriteIni_WMILog(NvMELED, "HDDsize" + (nvmeIndex + 1), hardDrives[i].HardDriveSize);
                                    writeIni.WriteIni_WMILog(NvMELED, "FromSMART", "0");
                                    nvmeIndex++;
                                    break;
                                }
                            }
                            // No NVMe entry matched this drive, so it takes the next HDD slot.
                            if (nvmeIndex == 0)
                            {
                                writeIni.WriteIni_WMILog(HDDLED, "HDD" + (hddindex + 1), hardDrives[i].HardModelName);
                                writeIni.WriteIni_WMILog(HDDLED, "HDDsn" + (hddindex + 1), hardDrives[i].HardDriveSN);
                                writeIni.WriteIni_WMILog(HDDLED, "HDDsize" + (hddindex + 1), hardDrives[i].HardDriveSize);
                                hddindex++;
                            }
                        }
                        else
                        {
                            writeIni.WriteIni_WMILog(HDDLED, "HDD" + (hddindex + 1), hardDrives[i].HardModelName);
                            writeIni.WriteIni_WMILog(HDDLED, "HDDsn" + (hddindex + 1), hardDrives[i].HardDriveSN);
                            writeIni.WriteIni_WMILog(HDDLED, "HDDsize" + (hddindex + 1), hardDrives[i].HardDriveSize);
                            hddindex++;
                        }
                    }
                }
               
                // Written after the loop, so the HDD section is marked non-SMART even when every
                // drive went to the NvMe section.
                writeIni.WriteIni_WMILog(HDDLED, "FromSMART", "0");
            }

            LogDebug.Log.i("LoadStatusFromWMI_AlririoGenericMethod finish");
        }

        /// <summary>
        /// Reads one legacy firmware option and writes Status, Errorcode, StatusDetail and
        /// BIOSfunResult under its section. The outputs start at 0, -1 and 0, so a read that leaves
        /// them untouched reports error code -1 and the master counts as unsupported. Any exception
        /// is logged and gives false, with the outputs possibly reset. Callers here use errorcode
        /// rather than the return value.
        /// </summary>
        bool CheckHWStatusFromWMI(BIOSOption item, ref int state, ref long errorcode, ref long status)
        {
            try
            {
                string section = "";
                switch (item)
                {
                    case BIOSOption.HWMonitorMaster:
                        section = HealthMonitorMaster;
                        break;
                    case BIOSOption.SysFanLED_Out:
                        section = SysFANLED;
                        break;
                    case BIOSOption.CPUFanLED_Out:
                        section = CPUFanLED;
                        break;
                    case BIOSOption.SystemTempLED_Out:
                        section = SystemTempLED;
                        break;
                    case BIOSOption.CPUTempLED_Out:
                        section = CPUTempLED;
                        break;
                    case BIOSOption.MemoryLED_Out:
                        section = MemLED;
                        break;
                    case BIOSOption.HDDLED_Out:
                        section = HDDLED;
                        break;
                    case BIOSOption.NvMELED_Out:
                        section = NvMELED;
                        break;
                }

                state = 0;
                errorcode = -1;
                status = 0;
                // An option with no case above keeps the empty section name.
                bool BIOSfunResult = wmimanagementwmi.GetBIOSOption(item, ref state, ref errorcode, ref status);
                LogDebug.Log.i("[HWMonitor] [" + section + "] errorcode=0x" + errorcode.ToString("X")
                    + "\tstate=0x" + state.ToString("X") + "\tBIOSfunResult=" + BIOSfunResult);

                writeIni.WriteIni_WMILog(section, "Status", state.ToString());
                writeIni.WriteIni_WMILog(section, "Errorcode", errorcode.ToString());
                writeIni.WriteIni_WMILog(section, "StatusDetail", status.ToString());
                writeIni.WriteIni_WMILog(section, "BIOSfunResult", BIOSfunResult.ToString());
                return BIOSfunResult;
            }
            catch (Exception ex)
            {
                LogDebug.Log.e("[HWMonitor] CheckHWStatusFromWMI ex=" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Generic-method counterpart of CheckHWStatusFromWMI; it maps the same options to the same
        /// sections and writes the same four keys.
        /// </summary>
        bool CheckHWStatusFromWMI_AlririoGenericMethod(BIOSOption_AlririoGenericMethod item, ref int state, ref long errorcode, ref long status)
        {
            try
            {
                string section = "";
                switch (item)
                {
                    case BIOSOption_AlririoGenericMethod.HWMonitorMaster:
                        section = HealthMonitorMaster;
                        break;
                    case BIOSOption_AlririoGenericMethod.SysFanLED_Out:
                        section = SysFANLED;
                        break;
                    case BIOSOption_AlririoGenericMethod.CPUFanLED_Out:
                        section = CPUFanLED;
                        break;
                    case BIOSOption_AlririoGenericMethod.SystemTempLED_Out:
                        section = SystemTempLED;
                        break;
                    case BIOSOption_AlririoGenericMethod.CPUTempLED_Out:
                        section = CPUTempLED;
                        break;
                    case BIOSOption_AlririoGenericMethod.MemoryLED_Out:
                        section = MemLED;
                        break;
                    case BIOSOption_AlririoGenericMethod.HDDLED_Out:
                        section = HDDLED;
                        break;
                    case BIOSOption_AlririoGenericMethod.NvMELED_Out:
                        section = NvMELED;
                        break;
                }

                state = 0;
                errorcode = -1;
                status = 0;
                // The same reset values apply: a read that does not fill errorcode leaves -1.
                bool BIOSfunResult = wmimanagementwmi.GetBIOSOption_AlririoGenericMethod(item, ref state, ref errorcode, ref status);
                LogDebug.Log.i("[HWMonitor] [" + section + "] errorcode=0x" + errorcode.ToString("X")
                    + "\tstate=0x" + state.ToString("X") + "\tBIOSfunResult=" + BIOSfunResult);

                writeIni.WriteIni_WMILog(section, "Status", state.ToString());
                writeIni.WriteIni_WMILog(section, "Errorcode", errorcode.ToString());
                writeIni.WriteIni_WMILog(section, "StatusDetail", status.ToString());
                writeIni.WriteIni_WMILog(section, "BIOSfunResult", BIOSfunResult.ToString());
                return BIOSfunResult;
            }
            catch (Exception ex)
            {
                LogDebug.Log.e("[HWMonitor] CheckNewHWStatusFromWMI ex=" + ex.ToString());
                return false;
            }
        }


        #endregion

        /// <summary>
        /// Static, yet assigned by each constructor; every instance computes the same value.
        /// </summary>
        static string _str_SystemDrive = string.Empty;
    }


}
