using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using System.Security;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop {
	[SuppressUnmanagedCodeSecurity]
	internal static partial class Win32SDK {
		private const string ADVAPI32 = "advapi32.dll";
		private const CallingConvention CC = CallingConvention.Winapi;
		private const string DNSAPI = "dnsapi.dll";
		private const string KERNEL32 = "kernel32.dll";
		private const string QWAVE = "qwave.dll";
		private const string USER32 = "user32.dll";
		private const string WININET = "wininet.dll";
		private const string WTSAPI32 = "wtsapi32.dll";

		public const int HC_ACTION = 0;
		public const int PM_NOREMOVE = 0;
		public const int PM_REMOVE = 0x0001;
		public const int WH_KEYBOARD = 2;
		public const int WH_GETMESSAGE = 3;
		public const int WH_CALLWNDPROC = 4;
		public const int WH_MSGFILTER = -1;
		public const int WH_KEYBOARD_LL = 13;
		public const uint WM_KEYDOWN  = 0x0100;
		public const uint WM_KEYUP    = 0x0101;
		public const uint WM_SYSKEYDOWN = 0x0104;
		public const uint WM_SYSKEYUP = 0x0105;
		public const uint WM_HOTKEY = 0x0312;

		/// <summary>
		/// These kernel32 console calls return nonzero on success; use GetLastError right after a
		/// failure since SetLastError is set.
		/// </summary>
		[DllImport(KERNEL32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern int AllocConsole();
		[DllImport(KERNEL32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern int AttachConsole(
			int dwProcessId);
		/// <summary>
		/// The pointer-sized wParam is declared as a 32-bit uint here; lParam, the message pointer,
		/// passes whole.
		/// </summary>
		[DllImport(USER32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern int* CallNextHookEx(
			HANDLE* hhk,
			uint nCode,
			uint wParam,
			void* lParam);
		/// <summary>
		/// On success the CREDENTIAL pointer is allocated by the system and must be released with
		/// CredFree.
		/// </summary>
		[DllImport(ADVAPI32, EntryPoint = "CredReadW", CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern int CredRead(
			char* TargetName,
			CRED_TYPE Type,
			int Flags,
			CREDENTIAL** Credential);
		[DllImport(ADVAPI32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern void CredFree(
			void* Buffer);
		[DllImport(ADVAPI32, EntryPoint = "CredWriteW", CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern int CredWrite(
			CREDENTIAL* Credential, int Flags);
		[DllImport(WININET, EntryPoint = "DeleteUrlCacheEntryW", CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern bool DeleteUrlCacheEntry(
			char* lpszUrlName);
		/// <summary>
		/// The result list is allocated by the system and must be released with DnsRecordListFree;
		/// the return value is a status code, zero on success.
		/// </summary>
		[DllImport(DNSAPI, EntryPoint = "DnsQuery_W", CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern int DnsQuery(
			char* lpstrName,
			ushort wType,
			int Options,
			void* pExtra,
			DNS_RECORD** ppQueryResultsSet,
			void* pReserved);
		[DllImport(DNSAPI, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern void DnsRecordListFree(
			void* pRecordList,
			int FreeType);
		[DllImport(WININET, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern bool FindCloseUrlCache(
			HANDLE* hEnumHandle);
		/// <summary>
		/// The entry buffer size is in and out through lpdwEntryInfo; an enumeration handle
		/// returned here must be closed with FindCloseUrlCache.
		/// </summary>
		[DllImport(WININET, EntryPoint = "FindFirstUrlCacheEntryExW", CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern HANDLE* FindFirstUrlCacheEntryEx(
			char* lpszUrlSearchPattern,
			uint dwFlags,
			uint dwFilter,
			long GroupId,
			INTERNET_CACHE_ENTRY_INFO* lpFirstCacheEntryInfo,
			uint* lpdwEntryInfo,
			void* lpGroupAttributes,
			uint* lpcbGroupAttributes,
			void* lpReserved);
		[DllImport(WININET, EntryPoint = "FindNextUrlCacheEntryExW", CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern bool FindNextUrlCacheEntryEx(
			HANDLE* hEnumHandle,
			INTERNET_CACHE_ENTRY_INFO* lpNextCacheEntryInfo,
			uint* lpcbEntryInfo,
			void* lpGroupAttributes,
			uint* lpcbGroupAttributes,
			void* lpReserved);
		[DllImport(KERNEL32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern int FreeConsole();
		/// <summary>
		/// No SetLastError here, so GetLastError after this call does not reflect it; the same
		/// applies to the other declarations without it.
		/// </summary>
		[DllImport(KERNEL32, CallingConvention = CC, ExactSpelling = true)]
		unsafe public static extern int GetCurrentThreadId();
		[DllImport(USER32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern HANDLE* GetForegroundWindow();
		[DllImport(KERNEL32, EntryPoint = "GetModuleHandleW", CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern HANDLE* GetModuleHandle(
			char* lpModuleName);
		[DllImport(KERNEL32, EntryPoint = "GetModuleHandleExW", CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern bool GetModuleHandleEx(
			int dwFlags,
			char* lpModuleName,
			HANDLE** phModule);
		[DllImport(KERNEL32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		public static extern void GetNativeSystemInfo(
			ref SYSTEM_INFO lpSystemInfo);
		[DllImport(KERNEL32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern int GetStdHandle(
			int nStdHandle);
		[DllImport(USER32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern int GetSystemMetrics(
			int smIndex);
		[DllImport(KERNEL32, CallingConvention = CC, ExactSpelling = true)]
		unsafe public static extern void GetSystemTimePreciseAsFileTime(
			long* lpSystemTimeAsFileTime);
		[DllImport(KERNEL32, CallingConvention = CC, ExactSpelling = true)]
		unsafe public static extern int GetThreadId(
			HANDLE* Thread);
		/// <summary>
		/// Atoms added here are global to the session and stay until deleted with GlobalDeleteAtom.
		/// </summary>
		[DllImport(KERNEL32, EntryPoint = "GlobalAddAtomW", CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern ushort GlobalAddAtom(
			char* lpString);
		[DllImport(KERNEL32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern ushort GlobalDeleteAtom(
			ushort nAtom);
		[DllImport(KERNEL32, EntryPoint = "GlobalGetAtomNameW", CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern uint GlobalGetAtomName(
			ushort atom,
			char* lpBuffer, int nSize);
		/// <summary>
		/// The socket is passed as a 32-bit uint, which only matches the native handle width in a
		/// 32-bit process.
		/// </summary>
		[DllImport(QWAVE, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern bool QOSAddSocketToFlow(
			HANDLE* QOSHandle,
			uint Socket,
			void* DestAddr,
			uint TrafficType,
			uint Flags,
			uint* FlowId);
		[DllImport(QWAVE, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern bool QOSCloseHandle(
			HANDLE* QOSHandle);
		[DllImport(QWAVE, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern bool QOSCreateHandle(
			uint* Version,
			HANDLE** QOSHandle);
		[DllImport(QWAVE, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern bool QOSRemoveSocketFromFlow(
			HANDLE* QOSHandle,
			uint Socket,
			uint FlowId,
			uint Flags);
		/// <summary>
		/// Each hotkey id must be released with UnregisterHotKey using the same window and id.
		/// </summary>
		[DllImport(USER32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern bool RegisterHotKey(
			HANDLE* hWnd,
			int id,
			MODIFIERS fsModifiers,
			uint vk);
		[DllImport(KERNEL32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern int SetConsoleTextAttribute(
			int hConsoleInput,
			ushort wAttributes);
		/// <summary>
		/// The delegate passed as lpfn must stay referenced by the caller while the hook is
		/// installed, or the garbage collector can collect it and the native callback will fail.
		/// </summary>
		[DllImport(USER32, EntryPoint = "SetWindowsHookExW", CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern HANDLE* SetWindowsHookEx(
			int idHook,
			HOOKPROC lpfn,
			HANDLE* hMod,
			int dwThreadId);
		[DllImport(USER32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern int ToUnicode(
			uint wVirtKey,
			uint wScanCode,
			byte* lpKeyState,
			char* pwszBuff,
			int cchBuff,
			uint wFlags);
		[DllImport(USER32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern bool UnhookWindowsHookEx(
			HANDLE* hhk);
		[DllImport(USER32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern bool UnregisterHotKey(
			HANDLE* hWnd,
			int id);
		[DllImport(KERNEL32, EntryPoint = "WriteConsoleW", CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern int WriteConsole(
			int hConsoleInput,
			void* lpBuffer,
			int nNumberOfCharsToWrite,
			int* lpNumberOfCharsWritten,
			int lpReserved);
		[DllImport(WTSAPI32, CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern void WTSFreeMemory(
			void* pMemory);
		/// <summary>
		/// The buffer returned through ppBuffer must be released with WTSFreeMemory.
		/// </summary>
		[DllImport(WTSAPI32, EntryPoint = "WTSQuerySessionInformationW", CallingConvention = CC, SetLastError = true, ExactSpelling = true)]
		unsafe public static extern int WTSQuerySessionInformation(
			void* hServer,
			int SessionId,
			int WTSInfoClass,
			void** ppBuffer,
			int* pBytesReturned);

		/// <summary>
		/// Only the first dwStructSize bytes are valid; the strings point into the caller's buffer,
		/// so FilePath and Url must be read before that buffer is reused or freed.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		unsafe public struct INTERNET_CACHE_ENTRY_INFO {
			public uint dwStructSize;
			public char* lpszSourceUrlName;
			public char* lpszLocalFileName;
			public uint CacheEntryType;
			public uint dwUseCount;
			public uint dwHitRate;
			public uint dwSizeLow;
			public uint dwSizeHigh;
			public FILETIME LastModifiedTime;
			public FILETIME ExpireTime;
			public FILETIME LastAccessTime;
			public FILETIME LastSyncTime;
			public char* lpHeaderInfo;
			public uint dwHeaderInfoSize;
			public char* lpszFileExtension;
			public uint dwExemptDelta;

			/// <summary>
			/// A null pointer gives an empty string here.
			/// </summary>
			public string FilePath => new string(this.lpszLocalFileName);
			public string Url => new string(this.lpszSourceUrlName);
		}

		/// <summary>
		/// The struct has no StructLayout attribute, so it gets sequential layout by default; sizes
		/// total 16 bytes.
		/// </summary>
		public struct SOCKADDR_4 {
			public short sin_family;
			public ushort sin_port;
			public byte sin_addr_b1;
			public byte sin_addr_b2;
			public byte sin_addr_b3;
			public byte sin_addr_b4;
			public ulong sin_zero;

			/// <summary>
			/// Port is stored in network byte order; sin_family 2 is
			/// the IPv4 family. The address must be IPv4 or the indexing below fails for shorter
			/// arrays and reads the wrong bytes for longer ones.
			/// </summary>
			public static SOCKADDR_4 Create(IPEndPoint ipEndPoint) {
				byte[] addrBytes;
				addrBytes = ipEndPoint.Address.GetAddressBytes();
				return new SOCKADDR_4 {
					sin_family = 2,
					sin_port = unchecked((ushort)IPAddress.HostToNetworkOrder((short)ipEndPoint.Port)),
					sin_addr_b1 = addrBytes[0],
					sin_addr_b2 = addrBytes[1],
					sin_addr_b3 = addrBytes[2],
					sin_addr_b4 = addrBytes[3],
					sin_zero = 0
				};
			}
		}

		/// <summary>
		/// Family 23 is the Windows IPv6 value; flow info and scope id are left as zero.
		/// </summary>
		public struct SOCKADDR_6 {
			public short sin6_family;
			public ushort sin6_port;
			public byte sin6_flowinfo_b1;
			public byte sin6_flowinfo_b2;
			public byte sin6_flowinfo_b3;
			public byte sin6_flowinfo_b4;
			public byte sin6_addr_b1;
			public byte sin6_addr_b2;
			public byte sin6_addr_b3;
			public byte sin6_addr_b4;
			public byte sin6_addr_b5;
			public byte sin6_addr_b6;
			public byte sin6_addr_b7;
			public byte sin6_addr_b8;
			public byte sin6_addr_b9;
			public byte sin6_addr_b10;
			public byte sin6_addr_b11;
			public byte sin6_addr_b12;
			public byte sin6_addr_b13;
			public byte sin6_addr_b14;
			public byte sin6_addr_b15;
			public byte sin6_addr_b16;
			public byte sin6_scope_id_b1;
			public byte sin6_scope_id_b2;
			public byte sin6_scope_id_b3;
			public byte sin6_scope_id_b4;

			/// <summary>
			/// Expects a 16-byte IPv6 address; an IPv4 address throws IndexOutOfRangeException. The
			/// port is stored in network byte order.
			/// </summary>
			public static SOCKADDR_6 Create(IPEndPoint ipEndPoint) {
				byte[] addrBytes = ipEndPoint.Address.GetAddressBytes();
				return new SOCKADDR_6 {
					sin6_family = 23,
					sin6_port = unchecked((ushort)IPAddress.HostToNetworkOrder((short)ipEndPoint.Port)),
					sin6_addr_b1 = addrBytes[0],
					sin6_addr_b2 = addrBytes[1],
					sin6_addr_b3 = addrBytes[2],
					sin6_addr_b4 = addrBytes[3],
					sin6_addr_b5 = addrBytes[4],
					sin6_addr_b6 = addrBytes[5],
					sin6_addr_b7 = addrBytes[6],
					sin6_addr_b8 = addrBytes[7],
					sin6_addr_b9 = addrBytes[8],
					sin6_addr_b10 = addrBytes[9],
					sin6_addr_b11 = addrBytes[10],
					sin6_addr_b12 = addrBytes[11],
					sin6_addr_b13 = addrBytes[12],
					sin6_addr_b14 = addrBytes[13],
					sin6_addr_b15 = addrBytes[14],
					sin6_addr_b16 = addrBytes[15]
				};
			}
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		unsafe public struct CREDENTIAL {
			public uint Flags;
			public CRED_TYPE Type;
			public char* TargetName;
			public char* Comment;
			public FILETIME LastWritten;
			public uint CredentialBlobSize;
			public byte* CredentialBlob;
			public CRED_PERSIST Persist;
			public uint AttributeCount;
			public void* Attributes;
			public char* TargetAlias;
			public char* UserName;
		}

		public enum CRED_PERSIST : uint {
			SESSION = 1,
			LOCAL_MACHINE,
			ENTERPRISE
		}

		public enum CRED_TYPE : uint {
			GENERIC = 1,
			DOMAIN_PASSWORD,
			DOMAIN_CERTIFICATE,
			DOMAIN_VISIBLE_PASSWORD,
			GENERIC_CERTIFICATE,
			DOMAIN_EXTENDED,
			MAXIMUM,
			MAXIMUM_EX = MAXIMUM + 1000
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		unsafe public struct DNS_RECORD {
			public DNS_RECORD* pNext;
			public char* pName;
			public ushort wType;
			public ushort wDataLength;
			public int Flags;
			public uint dwTtl;
			public uint dwReserved;
			/// <summary>
			/// Only the SRV form of the data union is declared, so this layout reads other record
			/// types wrongly; check wType first.
			/// </summary>
			public DNS_SRV_DATA Srv;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		unsafe public struct DNS_SRV_DATA {
			public char* pNameTarget;
			public ushort wPriority;
			public ushort wWeight;
			public ushort wPort;
			public ushort Pad;
		}

		/// <summary>
		/// Hook procedures must return the CallNextHookEx result unless they mean to block the
		/// message.
		/// </summary>
		[UnmanagedFunctionPointer(CC)]
		unsafe public delegate int* HOOKPROC(
			uint code,
			uint wParam,
			void* lParam);

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		unsafe public struct KBDLLHOOKSTRUCT {
			public int vkCode;
			public int scanCode;
			public int flags;
			public int time;
			public uint* dwExtraInfo;
		}

		/// <summary>
		/// These are flag values and may be combined; NOREPEAT suppresses autorepeat notifications.
		/// </summary>
		public enum MODIFIERS : uint {
			MOD_ALT = 0x0001,
			MOD_CONTROL = 0x0002,
			MOD_SHIFT = 0x0004,
			MOD_WIN = 0x0008,
			MOD_NOREPEAT = 0x4000
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		unsafe public struct MSG {
			public HANDLE* hwnd;
			public uint message;
			public uint wParam;
			public void* lParam;
			public uint time;
			public POINT pt;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct POINT {
			public uint x;
			public uint y;
		}

		public struct SYSTEM_INFO {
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
		/// GetLastError is read first so that the formatting and logging calls cannot overwrite it.
		/// </summary>
		public static void _LogLastError(LogWriter log, string functionName, string message) {
			int code = GetLastError();
			string formatted = FormatMessage(code);
			log.Info(string.Format("failed to invoke '{0}': [{1}] {2}; {3}", functionName, code, formatted, message));
		}

		public static string FormatMessage() {
			int code = GetLastError();
			return "[0x" + code.ToString("X8") + "] " + FormatMessage(code);
		}

		/// <summary>
		/// Win32Exception builds its message from the system text for the code; throwing and
		/// catching it only reads that message.
		/// </summary>
		[TODO("this is an ugly hack")]
		public static string FormatMessage(int code) {
			try {
				throw new Win32Exception(code);
			} catch (Win32Exception e) {
				return e.Message;
			}
		}

		/// <summary>
		/// Reads the value saved by the marshaller, which is only meaningful right after a call
		/// declared with SetLastError.
		/// </summary>
		public static int GetLastError() {
			return Marshal.GetLastWin32Error();
		}
	}
}
