using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using ACCPipes;
using Library;
using Monitor_daNetLib4;
using Xunit;

namespace ACtCHWMonitor.Tests
{
    /// <summary>
    /// One test a job. They run in the order of their names: the poll test first, before any
    /// other test has started a plug-in whose poll timer could write the log in its place.
    /// </summary>
    [TestCaseOrderer("ACtCHWMonitor.Tests.ByNameOrderer", "ACtCHWMonitor.Tests")]
    public class JobTests : PluginTest
    {
        // The self-test first waits 3 minutes by the plug-in's own sleep.
        private const int RunWaitSeconds = 240;

        [Fact]
        public void Job1_CreationRecordsLedsAndDrives()
        {
            SetMachine("SysFanLED_Out", "State", "2");
            new MonitorHWare();
            Assert.NotNull(Log("General", "Time"));
            Assert.Equal("2", Log("System Fan LED", "Status"));
            Assert.Equal("True", Log("Memery LED", "BIOSfunResult"));
            Assert.Equal("SATA SSD 512GB", Log("HDD LED", "HDD1"));
            Assert.Equal("NVME0001", Log("NvME LED", "HDDsn1"));
            Assert.Null(Log("HDD LED", "HDD2"));
            Assert.Null(Log("NvME LED", "HDD2"));
        }

        [Fact]
        public void Job2_PollRewritesLogOnlyWhileStartedWithSmartTestAndMonitorOn()
        {
            SetRegistry("period", 24 * 60 * 60 * 1000);
            SetRegistry("SMARTtest", 1);
            MonitorHWare monitor = Start();
            DeleteLog();
            WaitFor(() => Log("General", "Time") != null, 25, "the poll rewrites the log");
            foreach (string off in new[] { "HWMEnable", "SMARTtest", "StopMonitor" })
            {
                SetRegistry("SMARTtest", 1);
                SetRegistry("HWMEnable", 1);
                if (off == "StopMonitor")
                    monitor.StopMonitor();
                else
                    SetRegistry(off, 0);
                Thread.Sleep(1000);
                DeleteLog();
                Thread.Sleep(21000);
                Assert.True(Log("General", "Time") == null, "no poll after " + off);
            }
        }

        [Fact]
        public void Job3_StartArmsSelfTestOnlyWithFirmwareSupport()
        {
            DeleteRegistry("period");
            SetMachine("HWMonitorMaster", "ErrorCode", "1");
            Start().StopMonitor();
            Assert.Null(GetRegistry("period"));

            SetMachine("HWMonitorMaster", "ErrorCode", "0");
            Start().StopMonitor();
            Assert.Equal(24 * 60 * 60 * 1000, GetRegistry("period"));
        }

        [Fact]
        public void Job4_RefreshButtonRewritesLog()
        {
            new MonitorHWare();
            SetMachine("SysFanLED_Out", "State", "2");
            Send(PipeDef._ACCPipeName_SystemHealthMonitor, "enClickRefreshButton");
            WaitFor(() => Log("System Fan LED", "Status") == "2", 5, "the refresh rewrites the log");
        }

        [Fact]
        public void Job5_ScheduledSelfTestMarksBadDiskAndNextRunEndsOnItsOwn()
        {
            // The passing NVMe drive comes after the bad disk: the run stays bad.
            SetMachine("Drive1", "SmartResult", "TR_Bad");
            MonitorHWare monitor = StartSelfTest();
            WaitForRunEnd(monitor);
            Assert.Equal("TR_Bad", Log("HDD LED", "HDD1res"));
            Assert.Equal("3", Log("HDD LED", "Status"));
            Assert.Equal("3", LedState("HDDLED_Out"));

            // The next scheduled run passes: it ends on its own result and leaves the LED as the
            // firmware gives it.
            SetMachine("Drive1", "SmartResult", "TR_Passed");
            SetMachine("HDDLED_Out", "State", "0");
            Send(PipeDef._ACCPipeName_SystemHealthMonitor, "enClickRefreshButton");
            WaitFor(() => Log("HDD LED", "Status") == "0", 5, "the refresh reads the LED");
            SetRegistry("SMARTtest", 1);
            WaitForRunStart(monitor);
            WaitForRunEnd(monitor);
            Assert.Equal("0", Log("HDD LED", "Status"));
            Assert.Equal("0", LedState("HDDLED_Out"));
            monitor.StopMonitor();
        }

        [Fact]
        public void Job6_CheckupPipeCancelsTest()
        {
            SetMachine("Drive1", "SmartResult", "TR_Bad");
            SetMachine("Drive2", "SmartSupport", "0");
            // A plug-in that is not started takes the message too, with no test to stop.
            new MonitorHWare();
            MonitorHWare monitor = StartSelfTest();
            string logged = Logged(() =>
            {
                Send(PipeDef._ACCPipeName_Checkup_SMART, "1");
                WaitForRunEnd(monitor);
            });
            Assert.Equal("0", LedState("HDDLED_Out"));
            Assert.DoesNotContain("NullReferenceException", logged);
            monitor.StopMonitor();
        }

        [Fact]
        public void Job7_StopDuringTestReportsDoneAndUpdateStartsAgain()
        {
            MonitorHWare monitor = StartSelfTest();
            monitor.StopMonitor();
            monitor.MonitorStatus = MonitorEnums.MonitorStatus.MonitorStopped;
            Assert.Equal(MonitorEnums.MonitorRunningStatus.NotRunning, monitor.LastRunningStatus);
            Assert.Equal(100f, monitor.LastParameters[0]);
            Assert.Equal("False", GetRegistry("isTesting"));

            DeleteRegistry("period");
            monitor.UpdateMonitor();
            Assert.Equal(24 * 60 * 60 * 1000, GetRegistry("period"));

            // However often the plug-in starts, each time the timer elapses runs the test once.
            monitor.StopMonitor();
            SetRegistry("period", 1000);
            monitor.UpdateMonitor();
            List<DateTime> elapsed = Logged(() => Thread.Sleep(3500)).Split('\n').Where(line => line.Contains("[HWMonitorSmart] timer_Elapsed"))
                .Select(line => DateTime.ParseExact(line.Substring(0, 23), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).ToList();
            monitor.StopMonitor();
            Assert.True(elapsed.Count >= 2, "the timer elapses");
            Assert.All(elapsed.Skip(1).Zip(elapsed, (later, earlier) => later - earlier), gap => Assert.True(gap.TotalMilliseconds > 500));
        }

        private static string LedState(string option)
        {
            return IniFile.Machine(option, "State");
        }

        /// <summary>
        /// Starts a plug-in with SMARTtest on and a 5-second period, and waits for its run.
        /// </summary>
        private static MonitorHWare StartSelfTest()
        {
            SetRegistry("period", 5000);
            SetRegistry("SMARTtest", 1);
            MonitorHWare monitor = Start();
            WaitForRunStart(monitor);
            return monitor;
        }

        /// <summary>
        /// Waits until the run reports progress to the host, then turns SMARTtest off, so that no
        /// further run starts and the poll timers keep still.
        /// </summary>
        private static void WaitForRunStart(MonitorHWare monitor)
        {
            WaitFor(() => monitor.LastParameters != null && (float)monitor.LastParameters[0] < 100, RunWaitSeconds, "the self-test runs");
            SetRegistry("SMARTtest", 0);
        }

        /// <summary>
        /// Waits until the run has reported 100 percent and cleared isTesting, and for the result
        /// that endTest writes just after.
        /// </summary>
        private static void WaitForRunEnd(MonitorHWare monitor)
        {
            WaitFor(() => (float)monitor.LastParameters[0] == 100 && (string)GetRegistry("isTesting") == "False", 30, "the self-test ends");
            Thread.Sleep(1000);
        }
    }
}
