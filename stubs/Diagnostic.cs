// Stand-in for Alririo.CareCenter.Diagnostic, the suite's SMART test engine. It offers a SMART
// Status Test on each drive of Machine.ini and runs the selected ones on a worker thread; each
// takes its result from the drive's SmartResult in the file.
using System;
using System.Collections.Generic;
using System.Threading;
using Alririo.CareCenter.ACCEvents;
using Library;

namespace Alririo.CareCenter.Diagnostic
{
    public enum TestResult
    {
        TR_NoError,
        TR_Passed,
        TR_Cancel,
        TR_Fail,
        TR_NotTest,
        TR_Bad,
        TR_Warning
    }

    public class DiagDeviceInfo
    {
        public enum Key
        {
            SerialNumber,
            StorageInterface
        }

        public Key m_key;
        public string m_value;

        public DiagDeviceInfo(Key key, string value)
        {
            m_key = key;
            m_value = value;
        }
    }

    public class TestItem
    {
        public string m_strOptionName;
        public bool m_bIsSupport;
        public bool m_bSelectStatus;
        public TestResult m_enTestResult = TestResult.TR_NotTest;
        internal float m_fPercentage;
    }

    public class DeviceTests
    {
        public string m_strDeviceTypeForMulitDevice;
        public List<DiagDeviceInfo> m_lDeviceInfo = new List<DiagDeviceInfo>();
        public List<TestItem> m_lTestItemList = new List<TestItem>();
        // The drive's section in Machine.ini.
        internal string m_strSection;
    }

    public class MultiDevicesTests
    {
        public string m_strDeviceType;
        public List<DeviceTests> m_lDeviceList = new List<DeviceTests>();

        /// <summary>
        /// Records the percentage on the matching item and returns the mean over the selected
        /// items, 100 when all are done.
        /// </summary>
        public float UpdateProgress(string device, string item, float percentage, TestStatus status)
        {
            float total = 0;
            int count = 0;
            foreach (DeviceTests deviceTests in m_lDeviceList)
            {
                foreach (TestItem testItem in deviceTests.m_lTestItemList)
                {
                    if (!testItem.m_bSelectStatus)
                    {
                        continue;
                    }
                    if (deviceTests.m_strDeviceTypeForMulitDevice == device && testItem.m_strOptionName == item)
                    {
                        testItem.m_fPercentage = percentage;
                    }
                    total += testItem.m_fPercentage;
                    count++;
                }
            }
            return (count == 0) ? 0 : total / count;
        }
    }

    public class DeviceInfoUpdateEventArgs : EventArgs
    {
    }

    public delegate void DeviceInfoUpdateEventArgsHandler(object source, DeviceInfoUpdateEventArgs e);

    public class DiagnosticController
    {
        private const string SmartStatusTest = "SMART Status Test";
        private const int StepPercent = 25;
        private const int StepMilliseconds = 2000;

        private ErrorTypeHandler m_errorEvent;
        private bool m_bErrorRaised;
        private Thread m_worker;
        private volatile bool m_bStop;

        /// <summary>
        /// No test is due when the engine starts: the first handler attached is told to check
        /// next time.
        /// </summary>
        public event ErrorTypeHandler ErrorEvent
        {
            add
            {
                m_errorEvent += value;
                if (!m_bErrorRaised)
                {
                    m_bErrorRaised = true;
                    value(this, new ErrorEventArgs(ErrorType.ER_CheckByNextTime));
                }
            }
            remove
            {
                m_errorEvent -= value;
            }
        }

        public event TestProgressEventHandler TestProgressEvent;

        public event TestAllDoneEventHandler TestAllDoneEvent;

        public event DeviceInfoUpdateEventArgsHandler DeviceInfoUpdateEvent;

        public List<MultiDevicesTests> GetAllTestItems()
        {
            MultiDevicesTests hardDisks = new MultiDevicesTests();
            hardDisks.m_strDeviceType = "HardDisk";
            foreach (string section in IniFile.MachineDrives())
            {
                DeviceTests device = new DeviceTests();
                device.m_strSection = section;
                device.m_strDeviceTypeForMulitDevice = IniFile.Machine(section, "Model");
                device.m_lDeviceInfo.Add(new DiagDeviceInfo(DiagDeviceInfo.Key.SerialNumber, IniFile.Machine(section, "Serial")));
                device.m_lDeviceInfo.Add(new DiagDeviceInfo(DiagDeviceInfo.Key.StorageInterface, IniFile.Machine(section, "Interface")));
                TestItem item = new TestItem();
                item.m_strOptionName = SmartStatusTest;
                item.m_bIsSupport = IniFile.Machine(section, "SmartSupport") == "1";
                device.m_lTestItemList.Add(item);
                hardDisks.m_lDeviceList.Add(device);
            }
            return new List<MultiDevicesTests>() { hardDisks };
        }

        public void StartTest(List<MultiDevicesTests> tests)
        {
            m_bStop = false;
            m_worker = new Thread(() => Run(tests));
            m_worker.IsBackground = true;
            m_worker.Start();
        }

        /// <summary>
        /// Ends the run: the selected items not yet done are cancelled and report 100.
        /// </summary>
        public void StopTest(List<MultiDevicesTests> tests)
        {
            m_bStop = true;
            if (m_worker != null && m_worker != Thread.CurrentThread)
            {
                m_worker.Join();
            }
        }

        public void Release()
        {
            StopTest(null);
        }

        private void Run(List<MultiDevicesTests> tests)
        {
            foreach (MultiDevicesTests entry in tests)
            {
                foreach (DeviceTests device in entry.m_lDeviceList)
                {
                    foreach (TestItem item in device.m_lTestItemList)
                    {
                        if (!item.m_bSelectStatus)
                        {
                            continue;
                        }
                        for (int percentage = StepPercent; percentage < 100 && !m_bStop; percentage += StepPercent)
                        {
                            Thread.Sleep(StepMilliseconds);
                            Report(entry, device, item, percentage, TestStatus.TS_Testing);
                        }
                        item.m_enTestResult = m_bStop ? TestResult.TR_Cancel : (TestResult)Enum.Parse(typeof(TestResult), IniFile.Machine(device.m_strSection, "SmartResult"));
                        Report(entry, device, item, 100, m_bStop ? TestStatus.TS_Cancel : TestStatus.TS_Done);
                    }
                }
            }
            TestAllDoneEvent?.Invoke(this, new TestAllDoneEventArgs());
        }

        private void Report(MultiDevicesTests entry, DeviceTests device, TestItem item, float percentage, TestStatus status)
        {
            TestProgressEventArgs args = new TestProgressEventArgs();
            args.m_strDeviceType = entry.m_strDeviceType;
            args.m_strDeviceTypeForMultiDevice = device.m_strDeviceTypeForMulitDevice;
            args.m_strFunctionType = item.m_strOptionName;
            args.m_fPercentage = percentage;
            args.m_enTestStatus = status;
            TestProgressEvent?.Invoke(this, args);
        }
    }
}
