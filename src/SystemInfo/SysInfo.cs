using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using Veltefen.Tracker.Config;

namespace Veltefen.Tracker.SystemInfo
{
    /// <summary>
    /// What one processor reports; ToString is what the CPU line and the fingerprint carry.
    /// </summary>
    public class CPU
    {
        public string Name { get; set; }
        public string Identifier { get; set; }
        public string Vendor { get; set; }
        public int SpeedMHz { get; set; }

        public override string ToString()
        {
            return String.Format("{0}|{1}|{2}|{3}", Name, Identifier, Vendor, SpeedMHz);
        }
    }

    /// <summary>
    /// The system details sent in a SYSINFO block, kept between runs as tbinfo.xml.
    /// </summary>
    [Serializable]
    [XmlRoot]
    public class SysInfoObj
    {
        public bool LidPresent { get; set; }
        public List<CPU> CPU { get; set; } = new List<CPU>();
        public ushort CPUArchitecture { get; set; }
        public string CurrentCulture { get; set; }
        public string CurrentUICulture { get; set; }
        public List<string> GPU { get; set; } = new List<string>();
        public bool HasBattery { get; set; }
        public List<string> MACAddress { get; set; } = new List<string>();
        public string OS { get; set; }
        public int OsWordLength { get; set; }
        public bool PartOfDomain { get; set; }
        public int ProcessorCount { get; set; }
        public int CoreCount { get; set; }
        public ulong RAM { get; set; }
        public int ScreenCount { get; set; }
        public string ScreenRes { get; set; }
        public List<string> CLRVersion { get; set; } = new List<string>();
        public string UTCOffset { get; set; }
    }

    /// <summary>
    /// Collects the system details. A probe that fails on this platform is logged and leaves its
    /// field empty; the others are still collected.
    /// </summary>
    class SysInfo
    {
        /// <summary>
        /// Collected for a new registration or after a privacy mode change, handed to the next sync.
        /// </summary>
        private static SysInfoObj pendingSysInfo;

        private static string SysInfoFile
        {
            get { return App.tbc.FilePath + "tbinfo.xml"; }
        }

        /// <summary>
        /// For a new registration: the stored details belong to the old one, so they are dropped,
        /// and the first sync sends and keeps these.
        /// </summary>
        public static SysInfoObj GetSystemInformationForNewReg()
        {
            try
            {
                File.Delete(SysInfoFile);
            }
            catch (Exception ex)
            {
                FileHandler.LogError("GetSystemInformationForNewReg", ex.Message);
            }
            pendingSysInfo = GetSystemInformation();
            return pendingSysInfo;
        }

        /// <summary>
        /// The details the current privacy mode allows; High leaves out those that identify the
        /// machine.
        /// </summary>
        public static SysInfoObj GetSystemInformation()
        {
            return GetSystemInformation(App.config == null || App.config.PrivacyMode != TBPrivacyMode.High);
        }

        private static SysInfoObj GetSystemInformation(bool fullDetails)
        {
            SysInfoObj obj = new SysInfoObj();
            if (fullDetails)
            {
                try { obj.CPU = GetCPUList(); }
                catch (Exception ex) { FileHandler.LogError("SysInfo.CPU", ex.Message); }
                try { obj.GPU = Machine.GetGPUList(); }
                catch (Exception ex) { FileHandler.LogError("SysInfo.GPU", ex.Message); }
                try { obj.MACAddress = Machine.GetMacAddresses(); }
                catch (Exception ex) { FileHandler.LogError("SysInfo.MACAddress", ex.Message); }
            }
            try { obj.LidPresent = Machine.GetLidPresent(); }
            catch (Exception ex) { FileHandler.LogError("SysInfo.LidPresent", ex.Message); }
            try { obj.CPUArchitecture = Machine.GetPlatform(); }
            catch (Exception ex) { FileHandler.LogError("SysInfo.CPUArchitecture", ex.Message); }
            try { obj.PartOfDomain = Machine.IsInDomain(); }
            catch (Exception ex) { FileHandler.LogError("SysInfo.PartOfDomain", ex.Message); }
            try { obj.CoreCount = Machine.GetPhysicalProcessorCount().Item2; }
            catch (Exception ex) { FileHandler.LogError("SysInfo.CoreCount", ex.Message); }
            try { obj.HasBattery = SystemInformation.PowerStatus.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery; }
            catch (Exception ex) { FileHandler.LogError("SysInfo.HasBattery", ex.Message); }
            try
            {
                obj.ScreenCount = Screen.AllScreens.Length;
                obj.ScreenRes = Screen.PrimaryScreen.Bounds.Width + "x" + Screen.PrimaryScreen.Bounds.Height;
            }
            catch (Exception ex) { FileHandler.LogError("SysInfo.Screen", ex.Message); }
            try
            {
                ComputerInfo info = new ComputerInfo();
                obj.OS = info.OSFullName;
                obj.RAM = info.TotalPhysicalMemory;
            }
            catch (Exception ex) { FileHandler.LogError("SysInfo.ComputerInfo", ex.Message); }
            if (String.IsNullOrEmpty(obj.OS))
            {
                obj.OS = Environment.OSVersion.VersionString;
            }
            obj.OsWordLength = (Machine.Is64BitWindows || Environment.Is64BitOperatingSystem) ? 64 : 32;
            obj.ProcessorCount = Environment.ProcessorCount;
            obj.CurrentCulture = CultureInfo.CurrentCulture.Name;
            obj.CurrentUICulture = CultureInfo.CurrentUICulture.Name;
            obj.CLRVersion.Add(Environment.Version.ToString());
            obj.UTCOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).ToString();
            return obj;
        }

        /// <summary>
        /// One entry per processor key that Windows keeps in the registry.
        /// </summary>
        private static List<CPU> GetCPUList()
        {
            List<CPU> list = new List<CPU>();
            using (RegistryKey processors = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor"))
            {
                if (processors == null)
                {
                    return list;
                }
                foreach (string name in processors.GetSubKeyNames())
                {
                    using (RegistryKey key = processors.OpenSubKey(name))
                    {
                        CPU cpu = new CPU();
                        cpu.Name = Convert.ToString(key.GetValue("ProcessorNameString")).Trim();
                        cpu.Identifier = Convert.ToString(key.GetValue("Identifier"));
                        cpu.Vendor = Convert.ToString(key.GetValue("VendorIdentifier"));
                        cpu.SpeedMHz = Convert.ToInt32(key.GetValue("~MHz", 0));
                        list.Add(cpu);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Before a sync: once SystemInfoCheckTimeThreshold hours have passed, collects the details
        /// and, when they differ from tbinfo.xml, hands them back for the SYSINFO block, keeps them
        /// and refreshes the fingerprint; details collected beforehand are sent without waiting.
        /// sysInfo stays null when nothing is to be sent.
        /// </summary>
        public static void CheckSystemInformation(ref SysInfoObj sysInfo)
        {
            try
            {
                // What a new registration or a privacy mode change collected is sent as it is.
                SysInfoObj current = pendingSysInfo;
                pendingSysInfo = null;
                if (current == null)
                {
                    if ((DateTime.Now - App.config.LastSystemInfoCheck).TotalHours < App.config.SystemInfoCheckTimeThreshold)
                    {
                        return;
                    }
                    current = GetSystemInformation();
                    SysInfoObj stored = File.Exists(SysInfoFile) ? (SysInfoObj)Common.DeserializeObject(typeof(SysInfoObj), SysInfoFile) : null;
                    if (stored != null && ToXml(stored) == ToXml(current))
                    {
                        current = null;
                    }
                }
                if (current != null)
                {
                    sysInfo = current;
                    Common.SerializeObject(current, typeof(SysInfoObj), SysInfoFile);
                    Configuration.UpdateFingerPrint(current);
                }
                Configuration.UpdateLastSysInfoCheck();
            }
            catch (Exception ex)
            {
                FileHandler.LogError("CheckSystemInformation", ex.Message);
            }
        }

        /// <summary>
        /// The stored details were collected under the old privacy mode: they are collected again
        /// as the new mode allows (fullDetails false drops those that identify the machine), kept,
        /// and sent by the next sync, which also refreshes the fingerprint from them.
        /// </summary>
        public static void UpdateSysInfoOnPrivacyModeChange(bool fullDetails)
        {
            try
            {
                SysInfoObj obj = GetSystemInformation(fullDetails);
                Common.SerializeObject(obj, typeof(SysInfoObj), SysInfoFile);
                pendingSysInfo = obj;
            }
            catch (Exception ex)
            {
                FileHandler.LogError("UpdateSysInfoOnPrivacyModeChange", ex.Message);
            }
        }

        private static string ToXml(SysInfoObj obj)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(SysInfoObj)).Serialize(writer, obj);
            return writer.ToString();
        }
    }
}
