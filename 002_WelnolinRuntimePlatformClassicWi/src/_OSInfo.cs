/*
 * Gathers facts about the running Windows machine once and caches them in static fields that the
 * getters return. The first getter or PreLoad call runs Load. Load first queries four WMI classes
 * through Execute. It then asks the native API for the processor architecture, the Terminal
 * Services API for the client protocol, and finally the remote-session system metric. Later steps
 * can overwrite or refine what earlier ones stored. Each step catches its own failures, so a
 * source that fails leaves its field at the default.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop
{
    // See https://github.com/Microsoft/winrt-api/wiki/Environment
    // See http://download.microsoft.com/download/C/7/F/C7F76A31-ABAE-456E-ACDB-F00FDED8C802/386718_%20(Win7)%20Determining_System_Characteristics_v1.0.docx
    // See http://download.microsoft.com/download/C/3/C/C3CF79D3-F1C0-4456-BA03-0EA232ED5E76/418010_WindowsDevExp1.0.docx
    // See http://download.microsoft.com/download/C/3/C/C3CF79D3-F1C0-4456-BA03-0EA232ED5E76/418010_WindowsDevExp1.0.docx
    // See http://technet.microsoft.com/en-us/library/cc987594(v=office.15).aspx
    // See http://msdn.microsoft.com/en-us/library/windows/desktop/aa394150(v=vs.85).aspx - BIOS version
    // See http://msdn.microsoft.com/en-us/library/windows/desktop/aa394154(v=vs.85).aspx - Win32_ComputerSystem
    // See http://msdn.microsoft.com/en-us/library/windows/desktop/aa394162(v=vs.85).aspx - Win32_Proc
    // See http://msdn.microsoft.com/en-us/library/windows/desktop/aa394238(v=vs.85).aspx - MB version
    // See http://msdn.microsoft.com/en-us/library/windows/hardware/ff546201.aspx
    // See https://msdn.microsoft.com/en-us/library/windows/desktop/aa380799(v=vs.85).aspx

    internal static class _OSInfo
    {
        #region Enumerations

        /// <summary>
        /// Numbered from 1 to 24 so that a chassis code read from WMI casts straight to its member;
        /// for example, 9 gives "Laptop".
        /// </summary>
        private enum ChassisTypes : ushort
        {
            Other = 1,
            Unknown,
            Desktop,
            LowProfileDesktop,
            PizzaBox,
            MiniTower,
            Tower,
            Portable,
            Laptop,
            Notebook,
            Handheld,
            DockingStation,
            AllInOne,
            SubNotebook,
            SpaceSaving,
            LunchBox,
            MainSystemChassis,
            ExpansionChassis,
            SubChassis,
            BusExpansionChassis,
            PeripheralChassis,
            StorageChassis,
            RackMountChassis,
            SealedCasePC,
        }

        /// <summary>
        /// Cast from the native wProcessorArchitecture word, and ToString gives the text kept in
        /// ms_cpuArch: 9 gives "AMD64", while a code not listed here, such as 12, prints as "12".
        /// </summary>
        private enum ProcessorArchitecture : ushort
        {
            x86 = 0,
            MIPS = 1,
            Alpha = 2,
            PowerPC = 3,
            SHX = 4,
            ARM = 5,
            IA64 = 6,
            Alpha64 = 7,
            MSIL = 8,
            AMD64 = 9,
            IA32OnWin64 = 10,
            Unknown = 65535
        }

        #endregion

        private static string ms_cpuArch;
        /// <summary>
        /// Stays "Unknown" unless an enclosure reports a chassis code from 1 to 24.
        /// </summary>
        private static string ms_deviceClass = "Unknown";
        /// <summary>
        /// Set at the start of Load, before any query runs, so every later call returns at once,
        /// even when the queries left fields empty.
        /// </summary>
        private static bool ms_initialized;
        private static string ms_osCaption;
        private static Version ms_osVersion;

        private static Win32SDK.SYSTEM_INFO ms_systemInfo;
        /// <summary>
        /// Raw TotalVisibleMemorySize value from CIM_OperatingSystem; stays 0 if that query fails.
        /// </summary>
        private static long ms_totalPhysicalMemory;
        /// <summary>
        /// True only after GetNativeSystemInfo returned without an exception; ms_systemInfo holds
        /// data only then.
        /// </summary>
        private static bool ms_systemInfoPresent;

        /// <summary>
        /// <para>
        /// <list type="bullet">
        /// <item><description>empty</description></item>
        /// <item><description>"RDP"</description></item>
        /// <item><description>"TS"</description></item>
        /// </list>
        /// </para>
        /// </summary>
        private static string ms_terminalMode;
        /// <summary>
        /// Null when no check matched. Otherwise it is "Citrix", "VMware", "VirtualBox", "Hyper-V"
        /// or "VirtualPC", or "Parallels", which may be followed by "/" and the BIOS caption.
        /// </summary>
        private static string ms_virtualizationHost;

        /// <summary>
        /// Each getter runs Load first, so the first call of any of them pays for all the queries.
        /// The value can be null when its step failed.
        /// </summary>
        public static string GetCPUArch()
        {
            Load();
            return ms_cpuArch;
        }

        public static string GetDeviceClass()
        {
            Load();
            return ms_deviceClass;
        }

        public static string GetOSName()
        {
            Load();
            return ms_osCaption;
        }

        public static Version GetOSVersion()
        {
            Load();
            return ms_osVersion;
        }

        public static string GetTerminalMode()
        {
            Load();
            return ms_terminalMode;
        }

        public static long GetTotalPhysicalMemory()
        {
            Load();
            return ms_totalPhysicalMemory;
        }

        public static string GetVirtualizationHost()
        {
            Load();
            return ms_virtualizationHost;
        }

        /// <summary>
        /// Causes loading and caching of information.
        /// </summary>
        public static void PreLoad(Welnolin.LogWriter log)
        {
            // Only the first Load call uses its log. If a getter ran first, loading already
            // happened with the null writer, and this log receives nothing.
            Load(log);
        }

        /// <summary>
        /// Runs SELECT * on the named WMI class and hands each returned object to action. An
        /// exception from the query or from action is caught here, logged only at debug level, and
        /// ends the loop, so objects after a failing one are skipped.
        /// </summary>
        private static void Execute(LogWriter log, string className, Action<ManagementObject> action)
        {
            string query = "SELECT * FROM " + className;

            try
            {
                using (var searcher = new ManagementObjectSearcher(new ObjectQuery(query)))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        action(obj);
                    }
                }
            }
            catch (Exception x)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("WMI [" + query + "]: " + x.Message);
                }
            }
        }

        private static unsafe void Load(LogWriter log = null)
        {
            if (ms_initialized)
                return;

            ms_initialized = true;

            // Execute and the native steps below dereference log, so a missing log becomes the
            // null writer.
            if (log == null)
                log = Welnolin.Log.NullLogWriter.Instance;

            Load_CIM_OperatingSystem(log);
            // Runs before Load_Win32_BIOS, so a VMware or VirtualBox match on the model is kept,
            // because the BIOS checks only fill an empty host.
            Load_Win32_ComputerSystem(log);
            Load_Win32_BIOS(log);
            Load_Win32_SystemEnclosure(log);

            #region GetNativeSystemInfo

            try
            {
                Win32SDK.SYSTEM_INFO sys;
                sys = new Win32SDK.SYSTEM_INFO();
                Win32SDK.GetNativeSystemInfo(ref sys);
                ms_systemInfo = sys;
                ms_systemInfoPresent = true;
                // Overwrites any architecture a WMI step set; if the native call throws,
                // ms_cpuArch stays null.
                ms_cpuArch = ((ProcessorArchitecture)sys.wProcessorArchitecture).ToString();
            }
            catch (Exception x)
            {
                log.Info("failed to retreive system info: " + x.Message);
            }

            #endregion //GetNativeSystemInfo

            #region WTSQuerySessionInformation

            try
            {
                // Null means nothing was allocated, which the finally block relies on when
                // deciding whether to free.
                byte* buffer = null;

                try
                {
                    int len;

                    // WTS_CURRENT_SERVER_HANDLE, WTS_CURRENT_SESSION, WTSClientProtocolType
                    if (Win32SDK.WTSQuerySessionInformation(null, -1, 16, (void**)&buffer, &len) != 0)
                    {
                        // The protocol type arrives as a 2-byte value; any other length is logged
                        // and ignored.
                        if (len == 2)
                        {
                            // Assembles the value little-endian: the bytes 02 00 give 2, which
                            // selects "RDP".
                            int protocol = *buffer + (buffer[1] << 8);

                            // Codes other than 0, 1 and 2 leave both fields unchanged but are
                            // still logged.
                            switch (protocol)
                            {
                                case 0:
                                    {
                                        // direct
                                    }
                                    break;

                                case 1:
                                    {
                                        // Assigned unconditionally, so it replaces any
                                        // virtualization host the WMI steps found.
                                        ms_virtualizationHost = "Citrix";
                                    }
                                    break;

                                case 2:
                                    {
                                        ms_terminalMode = "RDP";
                                    }
                                    break;
                            }

                            if (log.IsDebugEnabled)
                            {
                                log.Debug(string.Format("terminal mode={0}", protocol));
                            }
                        }
                        else
                        {
                            log.Info(string.Format("WTSQuerySessionInformation: pLen={0}", len));
                        }
                    }
                    else
                    {
                        log.Info(string.Format("unable to query session information: err={0}", Win32SDK.GetLastError()));
                    }
                }
                finally
                {
                    // Runs even when the length check or logging threw, so a buffer the query
                    // allocated is always handed back to WTSFreeMemory.
                    if ((IntPtr)buffer != IntPtr.Zero)
                    {
                        Win32SDK.WTSFreeMemory(buffer);
                        buffer = null;
                    }
                }
            }
            catch (Exception x)
            {
                log.Info("failed to query session information: err=" + x.Message);
            }

            #endregion //WTSQuerySessionInformation

            #region GetSystemMetrics

            // Runs only when the protocol query did not yield "RDP", so an RDP session keeps that
            // label and other remote sessions reported by the metric become "TS".
            if (string.IsNullOrEmpty(ms_terminalMode))
            {
                try
                {
                    // SM_REMOTESESSION
                    if (Win32SDK.GetSystemMetrics(4096) != 0)
                    {
                        ms_terminalMode = "TS";
                    }
                    else
                    {
                        log.Info(string.Format("failed to get system metrics: err={0}", Win32SDK.GetLastError()));
                    }
                }
                catch (Exception x)
                {
                    log.Info("failed to query system metrics: " + x.Message);
                }
            }

            #endregion //GetSystemMetrics
        }

        private static void Load_CIM_OperatingSystem(LogWriter log)
        {
            Execute(log, "CIM_OperatingSystem", obj =>
            {
                ms_osCaption = (string)obj["Caption"];
                // Unboxes to ulong first because unboxing needs the exact boxed type. A missing or
                // differently typed value throws, which Execute catches, and the version below is
                // then not read.
                ms_totalPhysicalMemory = (long)(ulong)obj["TotalVisibleMemorySize"];

                string strVersion = (string)obj["Version"];
                Version ver;
                // Only a parseable string replaces ms_osVersion; for example, "6.1.7601" becomes
                // Version 6.1.7601, and anything else keeps the previous value.
                if (!string.IsNullOrEmpty(strVersion) && Version.TryParse(strVersion, out ver))
                {
                    ms_osVersion = ver;
                }
            });
        }

        private static void Load_Win32_BIOS(LogWriter log)
        {
            Execute(log, "Win32_BIOS", obj =>
            {
                // Virtualization detection.
                // http://msdn.microsoft.com/en-us/library/windows/desktop/aa394077(v=vs.85).aspx
                // Detecting the type of system-virtual machine

                if (string.IsNullOrEmpty(ms_virtualizationHost))
                {
                    string manufacturer;
                    // The as-cast yields null for a missing or non-string value instead of
                    // throwing.
                    manufacturer = obj["Manufacturer"] as string;

                    if (!string.IsNullOrEmpty(manufacturer))
                    {
                        // Lowercased so the substring checks match any casing; for example, "ABC
                        // VMWARE" contains "vmware".
                        manufacturer = manufacturer.ToLower();

                        if (manufacturer.Contains("vmware"))
                        {
                            ms_virtualizationHost = "VMware";
                        }
                        else if (manufacturer.Contains("virtualbox"))
                        {
                            ms_virtualizationHost = "VirtualBox";
                        }
                        else if (manufacturer.Contains("parallels"))
                        {
                            ms_virtualizationHost = "Parallels";

                            string caption;
                            caption = obj["Caption"] as string;

                            // The caption is appended only when it has non-blank text.
                            if (!string.IsNullOrEmpty(caption?.Trim()))
                            {
                                int n;
                                n = caption.IndexOf('(');

                                if (n > 0)
                                {
                                    // Turns "Name (Rev)" into "Name.Rev": the part before the
                                    // first '(' is trimmed, and the part after it loses trailing
                                    // ')' characters. A '(' at index 0 leaves the caption as is.
                                    // For "X 1 (2)" the host becomes "Parallels/X 1.2".
                                    caption = caption.Substring(0, n).Trim() + "." + caption.Substring(n + 1).TrimEnd(new char[] { ')' });
                                }

                                ms_virtualizationHost = ms_virtualizationHost + "/" + caption;
                            }
                        }
                    }
                }

                // Only when the manufacturer gave no match is the BIOS version prefix tested;
                // these StartsWith checks are case-sensitive.
                if (string.IsNullOrEmpty(ms_virtualizationHost))
                {
                    string version;
                    version = obj["Version"] as string;

                    if (!string.IsNullOrEmpty(version))
                    {
                        if (version.StartsWith("VRTUAL - "))
                        {
                            ms_virtualizationHost = "Hyper-V";
                        }
                        else if (version.StartsWith("A M I - "))
                        {
                            ms_virtualizationHost = "VirtualPC";
                        }
                    }
                }
            });
        }

        private static void Load_Win32_ComputerSystem(LogWriter log)
        {
            Execute(log, "Win32_ComputerSystem", obj =>
            {
                string model;
                model = obj["Model"] as string;

                // A match here overwrites any earlier host value, and since this runs first among
                // the host checks, only the Citrix protocol result can replace it later.
                if (!string.IsNullOrEmpty(model ?? String.Empty))
                {
                    model = model.ToLower();

                    if (model.Contains("vmware"))
                    {
                        ms_virtualizationHost = "VMware";
                    }
                    else if (model.Contains("virtualbox"))
                    {
                        ms_virtualizationHost = "VirtualBox";
                    }
                }
            });
        }

        private static void Load_Win32_OperatingSystem(LogWriter log)
        {
            Execute(log, "Win32_OperatingSystem", obj =>
            {
            });
        }

        private static void Load_Win32_Processor(LogWriter log)
        {
            Execute(log, "Win32_Processor", obj =>
            {
                ushort arch;
                arch = (ushort)obj["Architecture"];
                ms_cpuArch = ((ProcessorArchitecture)arch).ToString();
            });
        }

        private static void Load_Win32_SystemEnclosure(LogWriter log)
        {
            Execute(log, "Win32_SystemEnclosure", obj =>
            {
                // A missing value makes the loop throw, which Execute catches, leaving the class
                // "Unknown".
                var chassisTypes = (ushort[])obj["ChassisTypes"];

                foreach (ushort chassisType in chassisTypes)
                {
                    short n;
                    // Casting to short turns codes of 32768 and above negative, so with the range
                    // check only 1 to 24 pass. For [0, 9] the 0 is skipped and 9 gives "Laptop".
                    n = (short)chassisType;

                    if (n > 0 && n < 25)
                    {
                        ms_deviceClass = ((ChassisTypes)chassisType).ToString();
                        // The first valid code in this object wins, but a later enclosure object
                        // may still overwrite it.
                        break;
                    }
                }
            });
        }
    }

    /// <summary>
    /// Reference versions to compare with GetOSVersion. Version ordering treats missing parts as
    /// -1, so a parsed "6.1.7601" is greater than Windows7 (6.1) and less than Windows8 (6.2).
    /// </summary>
    internal static class _WindowsVersion
    {
        #region Constants

        /// <summary>
        /// Unlike the others this one has four parts, so an OS version parsed as just "10.0"
        /// compares lower than it, while "10.0.100" compares higher.
        /// </summary>
        public static readonly Version Windows10 = new Version(10, 0, 0, 0);
        public static readonly Version Windows7 = new Version(6, 1);
        public static readonly Version Windows8 = new Version(6, 2);
        public static readonly Version Windows81 = new Version(6, 3);
        public static readonly Version WindowsVista = new Version(6, 0);
        public static readonly Version WindowsXP = new Version(5, 1);

        #endregion
    }
}
