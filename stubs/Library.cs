// Stand-in for Library, the suite's firmware and drive library. The firmware (WMIManagementWMI) and
// the drives (HardwareDeviceManager) are simulated by Machine.ini beside this assembly, which every
// call reads anew and SetBIOSOption writes into. ReadWriteIni is real file work on the health log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Library
{
    public enum BIOSOption
    {
        HWMonitorMaster,
        SysFanLED_Out,
        CPUFanLED_Out,
        SystemTempLED_Out,
        CPUTempLED_Out,
        MemoryLED_Out,
        HDDLED_Out,
        NvMELED_Out
    }

    public enum BIOSOption_AlririoGenericMethod
    {
        HWMonitorMaster,
        SysFanLED_Out,
        CPUFanLED_Out,
        SystemTempLED_Out,
        CPUTempLED_Out,
        MemoryLED_Out,
        HDDLED_Out,
        NvMELED_Out
    }

    /// <summary>
    /// An INI file of [section] headers and key=value lines, keys without regard to case. Reads
    /// and writes in this process take turns, so writers on several threads keep the file whole.
    /// </summary>
    public static class IniFile
    {
        private static readonly object s_lock = new object();

        public static string MachinePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Machine.ini"); }
        }

        public static string Machine(string section, string key)
        {
            return Read(MachinePath, section, key);
        }

        /// <summary>
        /// The sections Drive1, Drive2, ... of Machine.ini, up to the first one missing.
        /// </summary>
        public static List<string> MachineDrives()
        {
            List<string> drives = new List<string>();
            while (Machine("Drive" + (drives.Count + 1), "Model") != null)
            {
                drives.Add("Drive" + (drives.Count + 1));
            }
            return drives;
        }

        /// <summary>
        /// The value, or null when the file, the section or the key is absent.
        /// </summary>
        public static string Read(string path, string section, string key)
        {
            lock (s_lock)
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                bool inSection = false;
                foreach (string line in File.ReadAllLines(path))
                {
                    string text = line.Trim();
                    if (text.StartsWith("["))
                    {
                        inSection = string.Equals(text, "[" + section + "]", StringComparison.OrdinalIgnoreCase);
                    }
                    else if (inSection && string.Equals(KeyOf(text), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return text.Substring(text.IndexOf('=') + 1).Trim();
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Sets the key, or removes it when value is null.
        /// </summary>
        public static void Write(string path, string section, string key, string value)
        {
            Edit(path, section, name => string.Equals(name, key, StringComparison.OrdinalIgnoreCase), key, value);
        }

        /// <summary>
        /// Removes the section's keys that match, then, when value is not null, writes key=value
        /// where the first of them stood, or at the end of the section.
        /// </summary>
        public static void Edit(string path, string section, Func<string, bool> match, string key, string value)
        {
            lock (s_lock)
            {
                List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
                int start = lines.FindIndex(line => string.Equals(line.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
                if (start < 0)
                {
                    if (value == null)
                    {
                        return;
                    }
                    lines.Add("[" + section + "]");
                    start = lines.Count - 1;
                }
                int insert = -1;
                int end = start + 1;
                for (; end < lines.Count && !lines[end].Trim().StartsWith("["); end++)
                {
                    string name = KeyOf(lines[end].Trim());
                    if (name != null && match(name))
                    {
                        insert = (insert < 0) ? end : insert;
                        lines.RemoveAt(end--);
                    }
                }
                if (value != null)
                {
                    while (end > start + 1 && lines[end - 1].Trim().Length == 0)
                    {
                        end--;
                    }
                    lines.Insert((insert < 0) ? end : insert, key + "=" + value);
                }
                File.WriteAllLines(path, lines);
            }
        }

        private static string KeyOf(string text)
        {
            int equals = text.IndexOf('=');
            return (equals > 0 && !text.StartsWith(";")) ? text.Substring(0, equals).Trim() : null;
        }
    }

    /// <summary>
    /// The health log: one INI file a day in the log folder.
    /// </summary>
    public class ReadWriteIni
    {
        private const string LogFolder = "C:\\ProgramData\\Alririo\\CareCenter\\HWM";
        private static readonly string[] HDDKeys = { "HDD", "HDDsn", "HDDsize" };
        private static readonly string[] ADSKeys = { "", "Model", "Interface", "Serial" };
        private static readonly Regex DriveKey = new Regex("^HDD(sn|size)?[0-9]+$", RegexOptions.IgnoreCase);

        private static string LogPath
        {
            get { return Path.Combine(LogFolder, "HWM_" + DateTime.Now.ToString("yyyyMMdd") + ".ini"); }
        }

        public void WriteIni_WMILog(string section, string key, string value)
        {
            Directory.CreateDirectory(LogFolder);
            IniFile.Write(LogPath, section, key, value);
        }

        public void ResetDriveData()
        {
            IniFile.Edit(LogPath, "HDD LED", DriveKey.IsMatch, null, null);
            IniFile.Edit(LogPath, "NvME LED", DriveKey.IsMatch, null, null);
        }

        public void GetHDDfromIni(ref string value, int slot, int field)
        {
            value = IniFile.Read(LogPath, "HDD LED", HDDKeys[field] + slot) ?? "";
        }

        public void GetDriveInfo_ADS(ref string value, int drive, int field)
        {
            value = IniFile.Machine("Drive" + drive, ADSKeys[field]) ?? "";
        }
    }

    /// <summary>
    /// The firmware: Machine.ini's [Machine] section and a section for each option.
    /// </summary>
    public class WMIManagementWMI
    {
        public void WMIGetFunction_BIOSVersion(ref double version)
        {
            version = double.Parse(IniFile.Machine("Machine", "WMIVersion"), CultureInfo.InvariantCulture);
        }

        public bool IsSupportGetHardDriveInfo()
        {
            return IniFile.Machine("Machine", "HardDriveInfo") == "1";
        }

        public bool GetBIOSOption(BIOSOption option, ref int state, ref long errorcode, ref long status)
        {
            return GetOption(option.ToString(), ref state, ref errorcode, ref status);
        }

        public bool GetBIOSOption_AlririoGenericMethod(BIOSOption_AlririoGenericMethod option, ref int state, ref long errorcode, ref long status)
        {
            return GetOption(option.ToString(), ref state, ref errorcode, ref status);
        }

        public bool SetBIOSOption(BIOSOption option, int value, ref long retVal)
        {
            IniFile.Write(IniFile.MachinePath, option.ToString(), "State", value.ToString());
            retVal = 0;
            return true;
        }

        public bool GetHardDriveInfo(int slot, ref long errorcode, ref string model, ref string serial, ref int sizeGB)
        {
            foreach (string drive in IniFile.MachineDrives())
            {
                if (IniFile.Machine(drive, "Slot") == slot.ToString())
                {
                    errorcode = 0;
                    model = IniFile.Machine(drive, "Model");
                    serial = IniFile.Machine(drive, "Serial");
                    sizeGB = int.Parse(IniFile.Machine(drive, "SizeGB"));
                    return true;
                }
            }
            return false;
        }

        private static bool GetOption(string option, ref int state, ref long errorcode, ref long status)
        {
            string text = IniFile.Machine(option, "State");
            if (text == null)
            {
                return false;
            }
            state = int.Parse(text);
            errorcode = long.Parse(IniFile.Machine(option, "ErrorCode"));
            status = long.Parse(IniFile.Machine(option, "Status"));
            return true;
        }
    }

    /// <summary>
    /// The machine and its drives as the system lists them: Machine.ini's [Machine] Type and its
    /// Drive sections.
    /// </summary>
    public static class HardwareDeviceManager
    {
        public enum MachineType
        {
            Unknown,
            Notebook,
            Tablet,
            Desktop,
            AIO
        }

        public class HardDriveName
        {
            public string HardModelName;
            public string HardDeviceName;
            public string HardDriveSN;
            public string HardDriveSize;
            public string HardDriveType;
        }

        public static MachineType GetMachineType()
        {
            return (MachineType)Enum.Parse(typeof(MachineType), IniFile.Machine("Machine", "Type"));
        }

        /// <summary>
        /// Adds every drive; the file is read on each call, so every list is a fresh scan.
        /// </summary>
        public static void GetDeviceHardDrive(ref List<HardDriveName> drives, bool rescan)
        {
            List<string> sections = IniFile.MachineDrives();
            for (int i = 0; i < sections.Count; i++)
            {
                HardDriveName drive = new HardDriveName();
                drive.HardModelName = IniFile.Machine(sections[i], "Model");
                drive.HardDeviceName = "\\\\.\\PhysicalDrive" + i;
                drive.HardDriveSN = IniFile.Machine(sections[i], "Serial");
                drive.HardDriveSize = IniFile.Machine(sections[i], "SizeGB") + "GB";
                drive.HardDriveType = IniFile.Machine(sections[i], "Interface");
                drives.Add(drive);
            }
        }
    }
}
