/*
 * Gathers hardware and system facts on Windows through native calls and framework APIs: processor
 * package and core counts, active display adapter names, Ethernet MAC addresses, lid presence,
 * process and OS bitness, processor architecture width and domain membership. The class holds only
 * constants and the interop struct layouts that the native calls fill, so its methods are
 * independent and can be called in any order. Processor counting picks a 32- or 64-bit entry
 * layout from the current pointer size. It asks for the buffer size first, then fills an array and
 * reduces each entry to a ProcessorInfo before counting. The processor and domain queries report
 * failure by throwing.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Net.NetworkInformation;

/*https://raw.githubusercontent.com/dotnet/coreclr/master/src/mscorlib/src/System/Environment.Windows.cs
 * https://raw.githubusercontent.com/mirror/corefx/master/src/Common/src/Interop/Windows/Kernel32/Interop.GetLogicalProcessorInformation.cs
 * http://stackoverflow.com/questions/5131695/unsure-if-code-correctly-implements-getlogicalprocessorinformation?rq=1
 * https://msdn.microsoft.com/en-us/library/ms684254.aspx
 * http://pinvoke.net/default.aspx/Structures/PROCESSOR_RELATIONSHIP.html
 */
namespace Veltefen.Tracker
{
    /// <summary>
    /// Static holder whose only fields are constants, so nothing carries state from one call to the
    /// next.
    /// </summary>
    static class Machine
    {
        // Error codes
        const int ERROR_INSUFFICIENT_BUFFER = 122;

        // Processor architecture
        internal const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
        /// <summary>
        /// Architecture codes matched in GetPlatform's switch: IA64 and AMD64 both map to 64 and
        /// INTEL to 32, while UNKNOWN, like any other value, falls to the default 0.
        /// </summary>
        internal const ushort PROCESSOR_ARCHITECTURE_IA64 = 6;
        internal const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
        internal const ushort PROCESSOR_ARCHITECTURE_UNKNOWN = 0xffff;

        /// <summary>
        /// Success code of NetGetJoinInformation checked in IsInDomain; any other value makes that
        /// method throw.
        /// </summary>
        public const int ErrorSuccess = 0;

        /// <summary>
        /// Filled in place by GetNativeSystemInfo or GetSystemInfo, so field order and types must
        /// mirror the native struct. The IntPtr and UIntPtr fields take 4 or 8 bytes depending on
        /// process bitness, which moves every later offset; only wProcessorArchitecture is read.
        /// </summary>
        internal struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        /// <summary>
        /// Cache kinds carried in CACHE_DESCRIPTOR.Type as a 4-byte value; members rely on their
        /// implicit 0-3 numbering, so reordering them changes how each native value decodes.
        /// </summary>
        enum PROCESSOR_CACHE_TYPE
        {
            UnifiedCache,
            InstructionCache,
            DataCache,
            TraceCache
        }

        /// <summary>
        /// Two-call pattern: the first call with a null array should fail and leave the required
        /// byte count in ReturnLen. An array of that many 24-byte entries is then allocated and
        /// filled by the second call, and each entry is copied into a ProcessorInfo keeping only
        /// relationship, flags and mask.
        /// </summary>
        static List<ProcessorInfo> GetProcessorInfo86()
        {
            UInt32 ReturnLen = 0;
            // A null buffer can hold no entry, so success here is treated as unexpected and throws
            // instead of returning an empty list.
            bool b = GetLogicalProcessorInformation((SYSTEM_LOGICAL_PROCESSOR_INFORMATIONx86[])null, ref ReturnLen);
            if (b)
                throw Fail("GetLogicalProcessorInformation failed.", "x86");

            // Must be read right after the call, before another interop call with SetLastError can
            // overwrite it; SetLastError = true on the import is what makes the code available.
            var err = Marshal.GetLastWin32Error();
            if (err != ERROR_INSUFFICIENT_BUFFER)
                throw Fail("Insufficient space in the buffer.", "x86", err.ToString());

            Int32 entrySize = Marshal.SizeOf(typeof(SYSTEM_LOGICAL_PROCESSOR_INFORMATIONx86));
            // Integer division turns the byte count into an entry count, for example 480 bytes
            // over 24-byte entries gives 20; ReturnLength is then recomputed from that count so it
            // matches the array actually passed.
            var num = ReturnLen / entrySize;
            SYSTEM_LOGICAL_PROCESSOR_INFORMATIONx86[] buffer = new SYSTEM_LOGICAL_PROCESSOR_INFORMATIONx86[num];
            UInt32 ReturnLength = (uint)(num * entrySize);

            // On success the [Out] marshaling copies the entries back into buffer in place.
            if (!GetLogicalProcessorInformation(buffer, ref ReturnLength))
                throw Fail("GetLogicalProcessorInformation failed", "x86", Marshal.GetLastWin32Error().ToString());

            List<ProcessorInfo> list = new List<ProcessorInfo>();
            // Walks the whole allocated array, so every entry counted from the first call becomes
            // one ProcessorInfo.
            foreach (var info in buffer)
                list.Add(new ProcessorInfo(info.Relationship, info.Flags, info.ProcessorMask));
            return list;
        }
        /// <summary>
        /// 64-bit counterpart of GetProcessorInfo86, identical except for the 32-byte entry layout;
        /// a reported 768 bytes, for example, yields 24 entries.
        /// </summary>
        static List<ProcessorInfo> GetProcessorInfo64()
        {
            UInt32 ReturnLen = 0;
            bool b = GetLogicalProcessorInformation((SYSTEM_LOGICAL_PROCESSOR_INFORMATIONx64[])null, ref ReturnLen);
            if (b)
                throw Fail("GetLogicalProcessorInformation failed.", "x64");

            var err = Marshal.GetLastWin32Error();
            if (err != ERROR_INSUFFICIENT_BUFFER)
                throw Fail("Insufficient space in the buffer.", "x64", err.ToString());

            Int32 entrySize = Marshal.SizeOf(typeof(SYSTEM_LOGICAL_PROCESSOR_INFORMATIONx64));
            var num = ReturnLen / entrySize;
            SYSTEM_LOGICAL_PROCESSOR_INFORMATIONx64[] buffer = new SYSTEM_LOGICAL_PROCESSOR_INFORMATIONx64[num];
            UInt32 ReturnLength = (uint)(num * entrySize);

            if (!GetLogicalProcessorInformation(buffer, ref ReturnLength))
                throw Fail("GetLogicalProcessorInformation failed", "x64", Marshal.GetLastWin32Error().ToString());

            List<ProcessorInfo> list = new List<ProcessorInfo>();
            foreach(var info in buffer)
                list.Add(new ProcessorInfo(info.Relationship, info.Flags, info.ProcessorMask));
            return list;
        }

        /// <summary>
        /// Builds but does not throw a NotSupportedException, so callers write throw Fail(...).
        /// Parts are joined with ", ", so Fail("No cpus have been detected.") produces a message
        /// ending in "(No cpus have been detected.)".
        /// </summary>
        private static Exception Fail(params string[] data)
        {
            return new NotSupportedException("GetPhysicalProcessorCount unexpectedly failed (" + string.Join(", ", data) + ")");
        }

        /// <summary>
        /// Returns a pair whose second item is always the number of core entries. The first item is
        /// the number of package entries, or the core count when no package entry exists: 1
        /// package, 4 core and 6 cache entries give (1, 4), while 0 packages and 2 cores give (2,
        /// 2). Throws NotSupportedException on rejected 32-bit systems, on query failure, or when
        /// neither kind of entry is found.
        /// </summary>
        public static TBTuple<int, int> GetPhysicalProcessorCount()
        {
            var is32BitWindows = !Is64BitProcess; // Although the process is 32 bits, the OS could be 64 bits

            // By default, GetLogicalProcessorInformation doesn't work on XP32bits. It needs SP3
            if (is32BitWindows)
            {
                var version = Environment.OSVersion.Version;
                // Anything below version 5.1 build 2600 is rejected outright; 5.0, for example,
                // fails here before the service-pack test.
                if (version < new Version(5, 1, 2600))
                {
                    throw new NotSupportedException("GetPhysicalProcessorCount is not supported on this operating system.");
                }
                // On 5.1 the service pack string must equal "Service Pack 3" ignoring case, so
                // "Service Pack 2" or an empty string throws; later versions such as 6.1 skip this
                // block.
                if (version.Major == 5 && version.Minor == 1 /* XP32 */)
                {
                    if (!String.Equals(Environment.OSVersion.ServicePack, "Service Pack 3", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new NotSupportedException("GetPhysicalProcessorCount is not supported on this operating system.");
                    }
                }
            }

            List<ProcessorInfo> processorInfo;
            // The entry layout must follow the bitness of this process, because the native entry
            // size depends on the caller's pointer width.
            if (Is64BitProcess)
                processorInfo = GetProcessorInfo64();
            else
                processorInfo = GetProcessorInfo86();

            // Counted once up front so the same figure is returned as the second item on both
            // return paths below.
            int logicalCores = 0;
            for (int i = 0; i < processorInfo.Count; i++)
            {
                if (processorInfo[i].Relationship == LOGICAL_PROCESSOR_RELATIONSHIP.RelationProcessorCore)
                {
                    logicalCores++;
                }
            }

            // 1st Try
            int count = 0;
            foreach (var info in processorInfo)
            {
                if (info.Relationship == LOGICAL_PROCESSOR_RELATIONSHIP.RelationProcessorPackage)
                {
                    count++;
                }
            }
            // Package entries are preferred; the core-count fallback below runs only when none
            // were reported.
            if (count > 0)
            {
                return new TBTuple<Int32, Int32>(count, logicalCores);
            }

            // 2nd Try (needed on XP32with SP2 and others)
            count = 0;
            foreach (var info in processorInfo)
            {
                if (info.Relationship == LOGICAL_PROCESSOR_RELATIONSHIP.RelationProcessorCore)
                {
                    count++;
                }
            }
            if (count > 0)
            {
                return new TBTuple<Int32, Int32>(count, logicalCores);
            }
            // Reached only when the list has neither package nor core entries, including when it
            // is empty.
            throw Fail("No cpus have been detected.");
        }

        /// <summary>
        /// Marshaled in place for EnumDisplayDevices: the fixed-size strings are inlined in the
        /// struct, and cb must hold the struct's marshaled size before the call.
        /// </summary>
        public struct DISPLAY_DEVICE
        {
            public Int32 cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public String DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String DeviceString;
            public Int32 StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String DeviceKey;

            /// <summary>
            /// The parameter only seeds StateFlags. cb is first set to 0 because a struct
            /// constructor must assign every field before this can be passed to Marshal.SizeOf, and
            /// the strings are padded to their fixed lengths. With default ANSI marshaling the size
            /// is 4 + 32 + 128 + 4 + 128 + 128 = 424 bytes.
            /// </summary>
            public DISPLAY_DEVICE(int flags)
            {
                cb = 0;
                StateFlags = flags;
                DeviceName = new string((char)32, 32);
                DeviceString = new string((char)32, 128);
                DeviceID = new string((char)32, 128);
                DeviceKey = new string((char)32, 128);
                cb = Marshal.SizeOf(this);
            }
        }

        /// <summary>
        /// Two overloads bind the same native function so the [Out] array marshaler uses whichever
        /// entry layout matches the process bitness; SetLastError lets callers read the error code
        /// afterward.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetLogicalProcessorInformation", SetLastError = true)]
        private static extern bool GetLogicalProcessorInformation([Out] SYSTEM_LOGICAL_PROCESSOR_INFORMATIONx86[] infos, ref UInt32 infoSize);
        [DllImport("kernel32.dll", EntryPoint = "GetLogicalProcessorInformation", SetLastError = true)]
        private static extern bool GetLogicalProcessorInformation([Out] SYSTEM_LOGICAL_PROCESSOR_INFORMATIONx64[] infos, ref UInt32 infoSize);

        /// <summary>
        /// With no CharSet given, strings marshal as ANSI, matching the size DISPLAY_DEVICE
        /// computes for itself.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern bool EnumDisplayDevices(string lpDevice, int iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, int dwFlags);

        /// <summary>
        /// Returns the DeviceString of each display adapter whose state flags have the low bit set,
        /// in enumeration order. Adapters are enumerated by index with a null device name until a
        /// call fails. Each collected DeviceName is then enumerated again to count attached
        /// monitors, a tally that stays local and is not part of the result.
        /// </summary>
        internal static List<string> GetGPUList()
        {
            List<string> devicenameList = new List<string>();
            List<string> namesList = new List<string>();
            int consecutiveDisplays = 0;

            // One struct is reused for every adapter query; cb is set once by the constructor.
            DISPLAY_DEVICE d = new DISPLAY_DEVICE(0);

            int i = 0;
            bool suc;
            while (true)
            {
                // The first index for which the call returns false ends the loop; later indices
                // are never tried.
                suc = EnumDisplayDevices(null, i, ref d, 0);
                if (suc != true)
                {
                    break;
                }
                else if (d.StateFlags % 2 == 1)
                {
                    // Reached only when StateFlags is odd, meaning its lowest bit is set: flags 5
                    // qualify and flags 4 do not. Names and descriptions are appended together, so
                    // both lists stay index-aligned.
                    devicenameList.Add(d.DeviceName);
                    namesList.Add(d.DeviceString);
                }

                i++;
            }


            // A separate struct receives the monitor entries. Passing an adapter's DeviceName as
            // lpDevice enumerates the devices under that adapter, with index x restarting at 0 for
            // each adapter.
            DISPLAY_DEVICE monitor = new DISPLAY_DEVICE(0);
            for (int z = 0; z < devicenameList.Count; z++)
            {
                int x = 0;
                while (true)
                {
                    suc = EnumDisplayDevices(devicenameList[z], x, ref monitor, 0);
                    if (suc != true)
                    {
                        break;
                    }
                    else
                    {
                        // Counts every successful call across all adapters.
                        consecutiveDisplays++;
                    }

                    x++;
                }
            }
            // An empty list comes back when no adapter has the low flag bit set.
            return namesList;

        }

        /// <summary>
        /// Returns one colon-separated uppercase hex string per Ethernet interface, in the order
        /// the framework lists them; other interface types such as loopback or wireless are
        /// skipped. Address bytes 0x00, 0x1A, 0x2B, for example, give "00:1A:2B", and an interface
        /// with no address bytes adds an empty string.
        /// </summary>
        internal static List<string> GetMacAddresses()
        {
            var list = new List<string>();

            // この端末のネットワークインターフェイスにアクセスするためのインスタンスを取得します
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            for (int i = 0; i < networkInterfaces.Length; i++)
            {
                if (networkInterfaces[i].NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    var card = networkInterfaces[i].GetPhysicalAddress();
                    string mac = "";

                    byte[] bytes = card.GetAddressBytes();

                    for (int x = 0; x < bytes.Length; ++x)
                    {
                        mac += bytes[x].ToString("X2");

                        // The separator is left out after the last byte, so the string has no
                        // trailing colon.
                        if (x != bytes.Length - 1) mac += ":";
                    }
                    list.Add(mac);
                }
            }

            return list;
        }

        // http://www.pinvoke.net/default.aspx/powrprof/get_system_power_capabilities.html
        public struct SYSTEM_POWER_CAPABILITIES
        {
            /// <summary>
            /// Every Boolean is marshaled as a single byte so the fields line up with the native
            /// one-byte flags, and the spare arrays pad the layout so later fields land at their
            /// native offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public Boolean PowerButtonPresent;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean SleepButtonPresent;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean LidPresent;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean SystemS1;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean SystemS2;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean SystemS3;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean SystemS4;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean SystemS5;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean HiberFilePresent;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean FullWake;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean VideoDimPresent;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean ApmPresent;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean UpsPresent;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean ThermalControl;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean ProcessorThrottle;
            /// <summary>
            /// Plain bytes rather than flags, so they need no marshaling attribute.
            /// </summary>
            public Byte ProcessorMinThrottle;
            public Byte ProcessorMaxThrottle;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean FastSystemS4;
            /// <summary>
            /// Fixed-length arrays inlined into the struct; their lengths must stay 3 and 8 for the
            /// following fields to keep their offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public Byte[] spare2;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean DiskSpinDown;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public Byte[] spare3;

            [MarshalAs(UnmanagedType.I1)]
            public Boolean SystemBatteriesPresent;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean BatteriesAreShortTerm;
            /// <summary>
            /// Three scales inlined by value, each made of two 4-byte fields.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public BATTERY_REPORTING_SCALE[] BatteryScale;
            /// <summary>
            /// Enum fields marshal as 4-byte integers decoded with the SYSTEM_POWER_STATE
            /// numbering.
            /// </summary>
            public SYSTEM_POWER_STATE AcOnLineWake;
            public SYSTEM_POWER_STATE SoftLidWake;
            public SYSTEM_POWER_STATE RtcWake;
            public SYSTEM_POWER_STATE MinDeviceWakeState;
            public SYSTEM_POWER_STATE DefaultLowLatencyWake;
        }

        public struct BATTERY_REPORTING_SCALE
        {
            public UInt32 Granularity;
            public UInt32 Capacity;
        }

        /// <summary>
        /// The explicit values mirror the native numbering, so a wake-state field decodes directly
        /// to a member; PowerSystemMaximum is the bound after the real states.
        /// </summary>
        public enum SYSTEM_POWER_STATE
        {
            PowerSystemUnspecified = 0,
            PowerSystemWorking = 1,
            PowerSystemSleeping1 = 2,
            PowerSystemSleeping2 = 3,
            PowerSystemSleeping3 = 4,
            PowerSystemHibernate = 5,
            PowerSystemShutdown = 6,
            PowerSystemMaximum = 7
        }
        /// <summary>
        /// The out parameter lets a caller pass an unassigned struct, as GetLidPresent does.
        /// </summary>
        [DllImport("PowrProf.dll")]
        public static extern Boolean GetPwrCapabilities(out SYSTEM_POWER_CAPABILITIES lpSystemPowerCapabilities);

        /// <summary>
        /// Queries the power capabilities and returns only the lid flag; the rest of the filled
        /// struct is discarded.
        /// </summary>
        internal static bool GetLidPresent()
        {
            SYSTEM_POWER_CAPABILITIES powerInfo;

            GetPwrCapabilities(out powerInfo);

            return powerInfo.LidPresent;
        }

        /// <summary>
        /// Pointer width of the running process: 8 bytes means 64-bit and anything else reads as
        /// 32-bit, so a 32-bit process on a 64-bit OS reports false here.
        /// </summary>
        public static bool Is64BitProcess
        {
            get
            {
                return Marshal.SizeOf(typeof(IntPtr)) == 8;
            }
        }

        /// <summary>
        /// Reads PROCESSOR_ARCHITECTURE from the machine-level scope rather than from the process
        /// environment. Any value containing "64", such as "AMD64", counts as true; a missing
        /// variable, a NotSupportedException or an ArgumentException all yield false.
        /// </summary>
        public static bool Is64BitWindows
        {
            get
            {
                try
                {
                    var v = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine);
                    if (v == null)
                        return false;
                    return v.Contains("64");
                }
                catch (System.NotSupportedException)
                {
                    return false;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// True only for a 32-bit process on a 64-bit OS; both properties are re-evaluated on every
        /// read.
        /// </summary>
        public static bool IsWow64Process
        {
            get
            {
                return Is64BitWindows && !Is64BitProcess;
            }
        }

        /// <summary>
        /// Returns the processor architecture's bit width: 64 for AMD64 or IA64, 32 for INTEL and 0
        /// for any other code. Version 5.1 and later use GetNativeSystemInfo, which reports the
        /// machine's architecture even to a 32-bit process, while older versions fall back to
        /// GetSystemInfo; 6.1, for example, takes the native call and 5.0 the fallback.
        /// </summary>
        internal static ushort GetPlatform()
        {

            // Zero-initialized and passed by ref, so the native call fills it in place.
            SYSTEM_INFO si = new SYSTEM_INFO();

            if (Environment.OSVersion.Version.Major > 5 || (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1))
            {
                GetNativeSystemInfo(ref si);
            }
            else
            {
                GetSystemInfo(ref si);
            }

            switch (si.wProcessorArchitecture)
            {
                case PROCESSOR_ARCHITECTURE_AMD64:
                    return 64;
                case PROCESSOR_ARCHITECTURE_IA64:
                    return 64;
                case PROCESSOR_ARCHITECTURE_INTEL:
                    return 32;
                default:
                    return 0;
            }
        }

        [DllImport("kernel32.dll")]
        internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        [DllImport("kernel32.dll")]
        internal static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// The server name marshals as Unicode. domain receives a buffer allocated by the API,
        /// which the caller releases with NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NetGetJoinInformation(
            string server,
            out IntPtr domain,
            out NetJoinStatus status);

        [DllImport("Netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// Values 0-3 in native order; only NetSetupDomainName counts as joined in IsInDomain.
        /// </summary>
        public enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }

        //Determine whether the nic that is joined to the corporate domain.
        internal static bool IsInDomain()
        {
            // A null server queries the local machine. The name buffer is released whenever a
            // pointer came back, before the result code is checked. A zero result with
            // NetSetupDomainName returns true, a workgroup or unjoined status returns false, and
            // any nonzero result throws.
            NetJoinStatus status = NetJoinStatus.NetSetupUnknownStatus;
            IntPtr pDomain = IntPtr.Zero;
            int result = NetGetJoinInformation(
                null,
                out pDomain,
                out status);
            if (pDomain != IntPtr.Zero)
            {
                NetApiBufferFree(pDomain);
            }
            if (result == ErrorSuccess)
            {
                if (status == NetJoinStatus.NetSetupDomainName)
                    return true;
                else
                    return false;
            }

            // Any nonzero result reaches here regardless of the status value, and the message does
            // not include the code.
            throw new Exception("Domain Info Get Failed");
        }

        /// <summary>
        /// Architecture labels numbered 0-3; GetPlatform returns a bit width rather than one of
        /// these members.
        /// </summary>
        public enum Platform
        {
            X86 = 0,
            X64,
            IA64,
            Unknown
        }

        /// <summary>
        /// Must keep the native numbering 0-3, because Relationship fields are marshaled as 4-byte
        /// values and compared against these members in GetPhysicalProcessorCount.
        /// </summary>
        private enum LOGICAL_PROCESSOR_RELATIONSHIP
        {
            RelationProcessorCore,
            RelationNumaNode,
            RelationCache,
            RelationProcessorPackage
        }

        /// <summary>
        /// Immutable copy of one native entry, which lets both struct layouts feed the same
        /// counting code; only Relationship is read when counting.
        /// </summary>
        private class ProcessorInfo
        {
            public ProcessorInfo(LOGICAL_PROCESSOR_RELATIONSHIP relationShip, byte flags, UInt32 processorMask)
            {
                _Relationship = relationShip;
                _Flags = flags;
                _ProcessorMask = processorMask;
            }

            private LOGICAL_PROCESSOR_RELATIONSHIP _Relationship;
            public LOGICAL_PROCESSOR_RELATIONSHIP Relationship { get { return _Relationship; } }

            private byte _Flags;
            public byte Flags { get { return _Flags; } }

            private UInt32 _ProcessorMask;
            public UInt32 ProcessorMask { get { return _ProcessorMask; } }
        }

        /// <summary>
        /// Layout seen by a 64-bit process: the mask slot takes 8 bytes, so Relationship sits at 8
        /// and the union, aligned to 8 bytes, at 16. Only the low 32 bits of the mask are read.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        struct SYSTEM_LOGICAL_PROCESSOR_INFORMATIONx64 // 32 bytes exactly
        {
            [FieldOffset(0)]
            public UInt32 ProcessorMask;
            [FieldOffset(8)]
            [MarshalAs(UnmanagedType.U4)]
            public LOGICAL_PROCESSOR_RELATIONSHIP Relationship;
            /// <summary>
            /// Flags, Cache, NodeNumber and Reserved1 overlap as the native union, and which one is
            /// meaningful depends on Relationship; Reserved2 at 24 brings the total to 32 bytes.
            /// </summary>
            [FieldOffset(16)]
            public Byte Flags;
            [FieldOffset(16)]
            public CACHE_DESCRIPTOR Cache;
            [FieldOffset(16)]
            public UInt32 NodeNumber;
            // Remaining is reserved in all situations
            [FieldOffset(16)]
            public UInt64 Reserved1;
            [FieldOffset(24)]
            public UInt64 Reserved2;
        }

        /// <summary>
        /// 32-bit layout: the mask takes 4 bytes, so Relationship sits at 4 and the union at 8, and
        /// Reserved2 ends at 24, giving 24-byte entries.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct SYSTEM_LOGICAL_PROCESSOR_INFORMATIONx86
        {
            [FieldOffset(0)]
            public UInt32 ProcessorMask;
            [FieldOffset(4)]
            [MarshalAs(UnmanagedType.U4)]
            public LOGICAL_PROCESSOR_RELATIONSHIP Relationship;
            /// <summary>
            /// The same union overlap as the 64-bit layout; ProcessorInfo copies only Flags, the
            /// union's first byte.
            /// </summary>
            [FieldOffset(8)]
            public Byte Flags;
            [FieldOffset(8)]
            public CACHE_DESCRIPTOR Cache;
            [FieldOffset(8)]
            public UInt32 NodeNumber;
            // Remaining is reserved in all situations
            [FieldOffset(8)]
            public UInt64 Reserved1;
            [FieldOffset(16)]
            public UInt64 Reserved2;
        }

        /// <summary>
        /// Sequential fields of 1 + 1 + 2 + 4 + 4 bytes give 12 bytes, which fits inside the
        /// 16-byte union; its fields are private and nothing here reads them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct CACHE_DESCRIPTOR
        {
            Byte Level;
            Byte Associativity;
            UInt16 LineSize;
            UInt32 Size;
            [MarshalAs(UnmanagedType.U4)]
            PROCESSOR_CACHE_TYPE Type;
        }

    }
}
