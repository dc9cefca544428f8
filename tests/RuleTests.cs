/*
 * Each test resets Machine.ini, the registry and the log through the base constructor, then
 * creates MonitorHWare and checks the newest log file or the final test result. The assertions
 * read the log right after the constructor returns, without StartMonitor. HardDisks builds the
 * input for GetFinalTestResult: one HardDisk group holding one device with a single SMART Status
 * Test item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alririo.CareCenter.Diagnostic;
using Xunit;

namespace ACtCHWMonitor.Tests
{
    public class RuleTests : PluginTest
    {
        // Notebooks take the generic method from firmware WMI version 2.81, desktops from 6; the
        // per-option path reads the NvME LED only with drive info, the generic one also on
        // notebooks without it, and without drive info moves the drive marked nvme to its section.
        [Theory]
        [InlineData("Notebook", "2.8", "0", false, false)]
        [InlineData("Notebook", "2.81", "0", true, true)]
        [InlineData("Desktop", "2.81", "0", false, false)]
        [InlineData("Desktop", "6", "0", false, true)]
        [InlineData("Notebook", "2.8", "1", true, true)]
        public void MachineTypeAndVersionChooseHowTheNvmeLedAndDriveAreRead(string type, string version, string driveInfo, bool nvmeLedRead, bool nvmeDriveInNvmeSection)
        {
            // The keys are set before the plug-in is created, because its log is read right after
            // construction.
            SetMachine("Machine", "Type", type);
            SetMachine("Machine", "WMIVersion", version);
            SetMachine("Machine", "HardDriveInfo", driveInfo);
            new MonitorHWare();
            // Any Status in the NvME LED section means the LED was read.
            Assert.Equal(nvmeLedRead, Log("NvME LED", "Status") != null);
            // The nvme drive is expected in exactly one place: HDD1 of NvME LED or HDD2 of HDD
            // LED. For example, Desktop with version 2.81 and drive info 0 expects it under HDD
            // LED.
            Assert.Equal(nvmeDriveInNvmeSection, Log("NvME LED", "HDD1") == "NVMe SSD 1TB");
            Assert.Equal(!nvmeDriveInNvmeSection, Log("HDD LED", "HDD2") == "NVMe SSD 1TB");
        }

        [Fact]
        public void LogFolderKeepsTheNewest31Files()
        {
            Directory.CreateDirectory(LogFolder);
            List<string> files = new List<string>();
            // Files get ages of 1 to 35 days, so old1 is the newest and old32 to old35 are the
            // four oldest.
            for (int day = 1; day <= 35; day++)
            {
                files.Add(Path.Combine(LogFolder, "old" + day + ".ini"));
                File.WriteAllText(files.Last(), "");
                File.SetLastWriteTime(files.Last(), DateTime.Now.AddDays(-day));
            }
            new MonitorHWare();
            // Where keeps list order, so this checks that old1 to old31 remain and old32 to old35
            // are gone.
            Assert.Equal(files.Take(31), files.Where(File.Exists));
        }

        // Status in the HDD LED section is written for a warning (1) and a bad result (3) only.
        [Theory]
        [InlineData(TestResult.TR_NoError, TestResult.TR_Passed, "0")]
        [InlineData(TestResult.TR_Passed, TestResult.TR_Passed, "0")]
        [InlineData(TestResult.TR_Cancel, TestResult.TR_Cancel, "0")]
        [InlineData(TestResult.TR_Fail, TestResult.TR_Bad, "3")]
        [InlineData(TestResult.TR_NotTest, TestResult.TR_Bad, "3")]
        [InlineData(TestResult.TR_Bad, TestResult.TR_Bad, "3")]
        [InlineData(TestResult.TR_Warning, TestResult.TR_Warning, "1")]
        public void FinalResultFollowsTheItemResult(TestResult itemResult, TestResult finalResult, string status)
        {
            // For example, TR_Fail and TR_NotTest both give TR_Bad and Status "3".
            Assert.Equal(finalResult, new MonitorHWare().GetFinalTestResult(HardDisks(itemResult, true)));
            Assert.Equal(status, Log("HDD LED", "Status"));
        }

        [Fact]
        public void FinalResultIsCancelWithoutSelectedItemAndNoErrorWithoutHardDisk()
        {
            MonitorHWare monitor = new MonitorHWare();
            // An unselected item gives TR_Cancel, even with TR_Bad as its result.
            Assert.Equal(TestResult.TR_Cancel, monitor.GetFinalTestResult(HardDisks(TestResult.TR_Bad, false)));
            List<MultiDevicesTests> memory = HardDisks(TestResult.TR_Bad, true);
            // Renaming the group's type leaves no HardDisk group, which gives TR_NoError.
            memory[0].m_strDeviceType = "Memory";
            Assert.Equal(TestResult.TR_NoError, monitor.GetFinalTestResult(memory));
        }

        /// <summary>
        /// Only the item result and its selection change between calls; the device name is fixed.
        /// </summary>
        private static List<MultiDevicesTests> HardDisks(TestResult result, bool selected)
        {
            TestItem item = new TestItem();
            item.m_strOptionName = "SMART Status Test";
            item.m_bSelectStatus = selected;
            item.m_enTestResult = result;
            DeviceTests device = new DeviceTests();
            device.m_strDeviceTypeForMulitDevice = "SATA SSD 512GB";
            device.m_lTestItemList.Add(item);
            MultiDevicesTests hardDisks = new MultiDevicesTests();
            hardDisks.m_strDeviceType = "HardDisk";
            hardDisks.m_lDeviceList.Add(device);
            return new List<MultiDevicesTests>() { hardDisks };
        }
    }
}
