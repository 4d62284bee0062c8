namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop {
	internal static partial class Win32SDK {
		public const int ERROR_FILE_NOT_FOUND = 2;
		public const int ERROR_INSUFFICIENT_BUFFER = 122;
		public const int ERROR_NO_MORE_ITEMS = 259;

		/// <summary>
		/// wincon.h console colours, combined as flags for SetConsoleTextAttribute.
		/// </summary>
		public const ushort _FOREGROUND_BLUE = 0x0001;
		public const ushort _FOREGROUND_GREEN = 0x0002;
		public const ushort _FOREGROUND_RED = 0x0004;
		public const ushort _FOREGROUND_INTENSITY = 0x0008;

		public const int _STD_OUTPUT_HANDLE = -11;

		/// <summary>
		/// Any Windows handle; only its address is ever used.
		/// </summary>
		public struct HANDLE { }

		public enum HOOK {
			WH_MSGFILTER = Win32SDK.WH_MSGFILTER,
			WH_KEYBOARD = Win32SDK.WH_KEYBOARD,
			WH_GETMESSAGE = Win32SDK.WH_GETMESSAGE,
			WH_CALLWNDPROC = Win32SDK.WH_CALLWNDPROC,
			WH_KEYBOARD_LL = Win32SDK.WH_KEYBOARD_LL
		}

		/// <summary>
		/// The code a hook procedure is called with.
		/// </summary>
		public enum HotKeyCode {
			HC_ACTION = Win32SDK.HC_ACTION
		}

		/// <summary>
		/// A WH_GETMESSAGE hook's wParam: whether the message is being removed from the queue.
		/// </summary>
		public enum HotKeyWParam {
			PM_NOREMOVE = Win32SDK.PM_NOREMOVE,
			PM_REMOVE = Win32SDK.PM_REMOVE
		}

		public enum WindowMessage : uint {
			WM_KEYDOWN = Win32SDK.WM_KEYDOWN,
			WM_KEYUP = Win32SDK.WM_KEYUP,
			WM_SYSKEYDOWN = Win32SDK.WM_SYSKEYDOWN,
			WM_SYSKEYUP = Win32SDK.WM_SYSKEYUP,
			WM_HOTKEY = Win32SDK.WM_HOTKEY
		}

		/// <summary>
		/// windns.h record types.
		/// </summary>
		public enum DNS_TYPE : ushort {
			A = 0x0001,
			CNAME = 0x0005,
			AAAA = 0x001c,
			SRV = 0x0021
		}

		public enum DNS_QUERY_OPTIONS {
			DNS_QUERY_STANDARD = 0x00000000,
			DNS_QUERY_BYPASS_CACHE = 0x00000008
		}

		/// <summary>
		/// windns.h DNS_FREE_TYPE, for DnsRecordListFree.
		/// </summary>
		public enum DNS_RRSET {
			DnsFreeFlat = 0,
			DnsFreeRecordListDeep = 1
		}

		/// <summary>
		/// qos2.h traffic types and flow flags.
		/// </summary>
		public enum QOS_TRAFFIC_TYPE : uint {
			QOSTrafficTypeBestEffort = 0,
			QOSTrafficTypeBackground = 1,
			QOSTrafficTypeExcellentEffort = 2,
			QOSTrafficTypeAudioVideo = 3,
			QOSTrafficTypeVoice = 4,
			QOSTrafficTypeControl = 5
		}

		public enum QOS_NON_ADAPTIVE_FLOW : uint {
			QOSNonAdaptiveFlow = 0x00000002
		}
	}
}
