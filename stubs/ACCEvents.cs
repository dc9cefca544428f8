// Stand-in for Alririo.CareCenter.ACCEvents, the events that the suite's diagnostic engine raises.
using System;

namespace Alririo.CareCenter.ACCEvents
{
    public enum ErrorType
    {
        ER_CheckByNextTime
    }

    public enum TestStatus
    {
        TS_Testing,
        TS_Done,
        TS_Cancel
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorType m_enErrorType;

        public ErrorEventArgs(ErrorType type)
        {
            m_enErrorType = type;
        }
    }

    public class TestProgressEventArgs : EventArgs
    {
        public string m_strDeviceType;
        public string m_strDeviceTypeForMultiDevice;
        public string m_strFunctionType;
        public float m_fPercentage;
        public TestStatus m_enTestStatus;
    }

    public class TestAllDoneEventArgs : EventArgs
    {
    }

    public delegate void ErrorTypeHandler(object source, ErrorEventArgs e);

    public delegate void TestProgressEventHandler(object source, TestProgressEventArgs e);

    public delegate void TestAllDoneEventHandler(object source, TestAllDoneEventArgs e);
}
