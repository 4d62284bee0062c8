using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop {
	/// <summary>
	/// Helpers shared by the Windows desktop platform layer; the adapter and the FIPS flag are
	/// cached in static fields without locking, so concurrent first calls may each do the lookup.
	/// </summary>
	internal static class _Utility {
		private static NetworkInterface ms_DefaultNetworkInterface;
		private static bool? ms_isFipsEnabled;

		public static NetworkInterface DefaultNetworkInterface {
			get {
				// Resolved once per process and never refreshed; if no adapter qualifies the field
				// stays null and the scan reruns on every access.
				if (ms_DefaultNetworkInterface == null) {
					NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
					for (int i=0, i1=networkInterfaces.Length; i<i1; i++) {
						NetworkInterface networkInterface = networkInterfaces[i];
						// Adapters with these names are skipped even when up, so their addresses
						// are never reported as the default.
						if (networkInterface.Name.ToLower().Contains("virtualbox")) continue;
						if (networkInterface.Description.ToLower().Contains("anyconnect")) continue;
						if (networkInterface.OperationalStatus != OperationalStatus.Up) continue;
						// There is no break, so when several adapters qualify the last one
						// enumerated wins, not the first.
						if ((networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet) ||
							(networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)) {
							ms_DefaultNetworkInterface = networkInterface;
						}
					}
				}
				return ms_DefaultNetworkInterface;
			}
		}

		/// <summary>
		/// Inner exceptions are examined first so a wrapped socket or web error outranks the
		/// generic outer type; an inner result of Unknown or NoConnection is treated as weak and
		/// the outer exception gets a chance to be more specific.
		/// </summary>
		public static ErrorCode Convert(Exception ex) {
			Constraints.NotNull(ex, "ex");
			if (ex.InnerException != null) {
				ErrorCode errorCode = Convert(ex.InnerException);
				if ((errorCode != ErrorCode.Runtime_Unknown) && (errorCode != ErrorCode.Net_NoConnection)) return errorCode;
			}
			Type type = ex.GetType();
			// Exact type comparison, so subclasses of these exceptions fall through to the
			// inner-exception branch instead of matching here.
			if (type == typeof(ObjectDisposedException)) {
				return ErrorCode.ObjectAlreadyDisposed;
			} else if (type == typeof(SocketException)) {
				SocketException socketEx = (SocketException)ex;
				return Convert(socketEx.SocketErrorCode);
			} else if (type == typeof(WebException)) {
				WebException webEx = (WebException)ex;
				// An HTTP status from the server is more specific than the transport status, so it
				// is preferred when present.
				if (webEx.Response != null) {
					HttpWebResponse response = webEx.Response as HttpWebResponse;
					if (response != null) {
						return Utility2.ConvertHttpCode((int)response.StatusCode);
					}
				}
				return Convert(webEx.Status);
			} else {
				// This re-walks the inner chain already tried above, so for an unrecognised outer
				// type the inner result is returned even when it was Unknown or NoConnection.
				if (ex.InnerException == null) return ErrorCode.Runtime_Unknown;
				return Convert(ex.InnerException);
			}
		}

		public static ErrorCode Convert(WebExceptionStatus status) {
			switch(status) {
			case WebExceptionStatus.ConnectFailure: return ErrorCode.Net_NoConnection;
			case WebExceptionStatus.ConnectionClosed: return ErrorCode.Net_ConnectionClosed;
			case WebExceptionStatus.NameResolutionFailure: return ErrorCode.InvalidHostName;
			case WebExceptionStatus.RequestCanceled: return ErrorCode.Task_Cancelled;
			case WebExceptionStatus.Timeout: return ErrorCode.Net_Timeout;
			default: return ErrorCode.Runtime_Unknown;
			}
		}

		/// <summary>
		/// Only these socket errors are mapped; any other value, including Success, yields
		/// Runtime_Unknown.
		/// </summary>
		public static ErrorCode Convert(SocketError error) {
			switch(error) {
			case SocketError.HostNotFound: return ErrorCode.InvalidHostName;
			case SocketError.TimedOut: return ErrorCode.Net_Timeout;
			case SocketError.ConnectionRefused: return ErrorCode.Net_ConnectionRefused;
			case SocketError.ConnectionReset: return ErrorCode.Net_ConnectionClosed;
			case SocketError.NetworkDown: return ErrorCode.Runtime_IndispensableResourceIsMissing;
			default: return ErrorCode.Runtime_Unknown;
			}
		}

		public static Net.AF Convert(AddressFamily af) {
			if (af == AddressFamily.InterNetwork) {
				return Net.AF.IP4;
			} else if (af == AddressFamily.InterNetworkV6) {
				return Net.AF.IP6;
			} else {
				return Net.AF.Unknown;
			}
		}

		/// <summary>
		/// Inverse of the overload above, except Unknown has no socket family and throws instead of
		/// mapping back.
		/// </summary>
		public static AddressFamily Convert(Net.AF af) {
			if (af == Net.AF.IP4) {
				return AddressFamily.InterNetwork;
			} else if (af == Net.AF.IP6) {
				return AddressFamily.InterNetworkV6;
			} else {
				throw new ArgumentOutOfRangeException("af");
			}
		}

		/// <summary>
		/// Returns the first address of the requested family on the default adapter; that may be
		/// link-local for IPv6, since no scope filtering is done.
		/// </summary>
		public static IPAddress GetDefaultPublicUnicastIPAddress(AddressFamily addressFamily) {
			NetworkInterface networkInterface = DefaultNetworkInterface;
			if (networkInterface != null) {
				foreach (UnicastIPAddressInformation uai in networkInterface.GetIPProperties().UnicastAddresses) {
					IPAddress ipAddress = uai.Address;
					if (ipAddress.AddressFamily == addressFamily) {
						return ipAddress;
					}
				}
			}
			// With no adapter or no matching address, the wildcard address is returned so callers
			// can still bind.
			if (addressFamily == AddressFamily.InterNetwork) {
				return IPAddress.Any;
			} else if (addressFamily == AddressFamily.InterNetworkV6) {
				return IPAddress.IPv6Any;
			} else {
				throw new NotSupportedException("AF: " + addressFamily.ToString());
			}
		}

		public static uint GetKeyCode(KeyChar kc) {
			// Assumes KeyChar values are virtual-key codes, since the cast keeps the numeric value
			// unchanged.
			return (uint)kc;
		}

		/// <summary>
		/// The first candidate has no suffix, then "(1)", "(2)" and so on; for name "a" and
		/// extension ".txt" that gives a.txt, a(1).txt, a(2).txt. The extension must include its
		/// dot. Another process can create the file between the check and its use.
		/// </summary>
		public static string GetUniqueFileName(string path, string fileName, string extension) {
			string fullPath;
			int duplicateCount = 0;
			do {
				string fileName1 = fileName;
				if (duplicateCount > 0) {
					fileName1 += "(" + duplicateCount.ToString() + ")";
				}
				fileName1 += extension;
				fullPath = Path.Combine(path, fileName1);
				duplicateCount++;
			} while (File.Exists(fullPath));
			return fullPath;
		}

		public static Result GetResult(Exception ex) {
			Constraints.NotNull(ex, "ex");
			ErrorCode errCode = Convert(ex);
			string message = ex.Message;
			return new Result(errCode, message);
		}

		/// <summary>
		/// Blocks the caller until the work item on a pool thread finishes, then rethrows its
		/// exception on the calling thread. Calling this from a pool thread while the pool is
		/// saturated can deadlock.
		/// </summary>
		public static T InvokeSynchronousBackgroundThread<T>(Func<object, T> func, object state) {
			T result = default(T);
			Exception exc = null;
			using (ManualResetEventSlim mre = new ManualResetEventSlim(false)) {
				ThreadPool.QueueUserWorkItem((o) => {
					try {
						result = func.Invoke(o);
					} catch (Exception e) {
						exc = e;
					} finally {
						mre.Set();
					}
				}, state);
				// The wait must finish before the event is disposed, since the worker signals it
				// in finally.
				mre.Wait();
			}
			// Rethrowing replaces the exception's original stack trace with this one.
			if (exc != null) throw exc;
			return result;
		}

		public static bool IsFIPSEnabled() {
			if (ms_isFipsEnabled != null) {
				return ms_isFipsEnabled.Value;
			}
			try {
				// Reads the LSA FIPS policy; Enabled is checked first and MDMEnabled only when
				// Enabled is absent.
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa\FIPSAlgorithmPolicy", /*writable=*/false)) {
					if (key == null) {
						ms_isFipsEnabled = false;
						return false;
					}
					object value = key.GetValue("Enabled");
					if (value == null) {
						value = key.GetValue("MDMEnabled");
						if (value == null) {
							ms_isFipsEnabled = false;
							return false;
						}
					}
					// Any nonzero value means enabled; a value that cannot be converted throws and
					// is caught below as disabled.
					if (System.Convert.ToInt32(value) != 0) {
						ms_isFipsEnabled = true;
						return true;
					}
				}
			} catch {
				// NOP
			}
			// Reached on a zero value or any exception, and the result is cached, so a failed read
			// is never retried.
			ms_isFipsEnabled = false;
			return false;
		}
	}
}
