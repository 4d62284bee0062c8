/*
 * Static helpers for the platform's networking code. They map framework exceptions, web statuses
 * and socket errors to the library's ErrorCode and Result, and translate address families in both
 * directions. They also pick a default network adapter and its address, make unique file names,
 * and run a function synchronously on a thread pool thread. The exception mapping recurses through
 * inner exceptions and hands off to the status and socket-error mappers, while
 * GetDefaultPublicUnicastIPAddress relies on the adapter cached by DefaultNetworkInterface.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.IO;
using System.Net.Sockets;
using System.Net;

namespace Welnolin.Runtime.Platform
{
    internal static class _Utility
    {
        public static ErrorCode Convert(Exception ex)
        {
            // Inner exceptions are checked first and win whenever they yield a specific code;
            // Failed and Unknown fall through to this exception's own type. For example, a
            // WebException wrapping a SocketException with ConnectionRefused returns
            // ConnectFailure without the WebException status ever being checked.
            if (ex.InnerException != null)
            {
                ErrorCode innerResult = Convert(ex.InnerException);
                switch (innerResult)
                {
                    case ErrorCode.Failed:
                    case ErrorCode.Unknown:
                        break;

                    default:
                        return innerResult;
                }
            }

            Type exType = ex.GetType();
            // Types are compared exactly, so subclasses of these exceptions do not match and fall
            // through to the inner exception or Unknown.
            if (exType == typeof(ObjectDisposedException))
            {
                return ErrorCode.Disposed;
            }
            if (exType == typeof(SocketException))
            {
                return Convert(((SocketException)ex).SocketErrorCode);
            }
            if (exType == typeof(WebException))
            {
                WebException webEx = (WebException)ex;
                // An HTTP response takes priority, and its status code goes through
                // Utility2.ConvertHttpCode; without one, the WebException status is mapped
                // instead.
                if (webEx.Response != null)
                {
                    HttpWebResponse response = webEx.Response as HttpWebResponse;
                    if (response != null)
                    {
                        return Utility2.ConvertHttpCode((int)response.StatusCode);
                    }
                }
                return Convert(webEx.Status);
            }
            return ex.InnerException != null ? Convert(ex.InnerException) : ErrorCode.Unknown;
        }

        public static ErrorCode Convert(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.ConnectFailure:
                    return ErrorCode.ConnectFailure;

                case WebExceptionStatus.ConnectionClosed:
                    return ErrorCode.ConnectionClosed;

                case WebExceptionStatus.NameResolutionFailure:
                    return ErrorCode.NameResolutionFailure;

                case WebExceptionStatus.RequestCanceled:
                    return ErrorCode.Cancelled;

                case WebExceptionStatus.TrustFailure:
                    return ErrorCode.TrustFailure;

                case WebExceptionStatus.Timeout:
                    return ErrorCode.TimedOut;
            }
            // Statuses not listed map to Unknown.
            return ErrorCode.Unknown;
        }

        public static ErrorCode Convert(SocketError error)
        {
            switch (error)
            {
                case SocketError.HostNotFound:
                    return ErrorCode.NameResolutionFailure;

                case SocketError.TimedOut:
                    return ErrorCode.TimedOut;

                case SocketError.ConnectionRefused:
                    return ErrorCode.ConnectFailure;

                case SocketError.ConnectionReset:
                    return ErrorCode.ConnectionClosed;
            }
            return ErrorCode.Unknown;
        }

        public static Net.AF Convert(AddressFamily af)
        {
            if (af == AddressFamily.InterNetwork)
            {
                return Net.AF.IPv4;
            }
            if (af == AddressFamily.InterNetworkV6)
            {
                return Net.AF.IPv6;
            }
            return Net.AF.Unknown;
        }

        public static AddressFamily Convert(Net.AF af)
        {
            if (af == Net.AF.IPv4)
            {
                return AddressFamily.InterNetwork;
            }
            if (af == Net.AF.IPv6)
            {
                return AddressFamily.InterNetworkV6;
            }
            // Only IPv4 and IPv6 convert; AF.Unknown or any other value throws, unlike the
            // opposite direction, which returns AF.Unknown.
            throw new ArgumentOutOfRangeException("af");
        }

        static NetworkInterface ms_DefaultNetworkInterface;
        public static NetworkInterface DefaultNetworkInterface
        {
            get
            {
                // Once an adapter is found it is cached in a static for the process; while none
                // qualifies, every access enumerates the adapters again.
                if (ms_DefaultNetworkInterface == null)
                {
                    NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface adapter in adapters)
                    {
                        // Skips adapters that are not up and those whose lower-cased name or
                        // description contains the listed substrings.
                        if (adapter.Name.ToLower().Contains("virtualbox") ||
                            adapter.Description.ToLower().Contains("anyconnect") ||
                            adapter.OperationalStatus != OperationalStatus.Up)

                        {
                            continue;
                        }

                        switch (adapter.NetworkInterfaceType)
                        {
                            case NetworkInterfaceType.Ethernet:
                            case NetworkInterfaceType.Wireless80211:
                                {
                                    ms_DefaultNetworkInterface = adapter;
                                    // This break leaves only the switch, so the loop continues and
                                    // the last qualifying Ethernet or Wi-Fi adapter in enumeration
                                    // order wins.
                                    break;
                                }
                        }
                    }
                }

                return ms_DefaultNetworkInterface;
            }
        }

        public static IPAddress GetDefaultPublicUnicastIPAddress(AddressFamily addressFamily)
        {
            NetworkInterface defaultAdapter = DefaultNetworkInterface;
            if (defaultAdapter != null)
            {
                // Returns the first unicast address of the requested family on the default
                // adapter; with no adapter or no such address, it returns the matching wildcard
                // address, and families other than IPv4 and IPv6 throw.
                foreach (UnicastIPAddressInformation uni in defaultAdapter.GetIPProperties().UnicastAddresses)
                {
                    IPAddress address = uni.Address;
                    if (address.AddressFamily == addressFamily)
                    {
                        return address;
                    }
                }
            }

            if (addressFamily == AddressFamily.InterNetwork)
            {
                return IPAddress.Any;
            }
            if (addressFamily == AddressFamily.InterNetworkV6)
            {
                return IPAddress.IPv6Any;
            }

            throw new NotSupportedException("AF: " + addressFamily);
        }

        public static string GetUniqueFileName(string path, string fileName, string extension)
        {
            string filePath;
            int duplicates = 0;
            // Tries the bare name first, then appends (1), (2) and so on; for example, path logs,
            // name app and extension .txt give logs/app.txt, then logs/app(1).txt if that exists,
            // then logs/app(2).txt.
            do
            {
                string candidate = fileName;
                if (duplicates > 0)
                {
                    candidate += "(" + duplicates + ")";
                }

                candidate += extension;

                filePath = System.IO.Path.Combine(path, candidate);
                ++duplicates;

            } while (File.Exists(filePath));
            return filePath;
        }

        public static Result GetResult(WebException ex)
        {
            // Maps only the status, so HTTP response codes are not consulted here, unlike
            // GetResult(Exception).
            return new Result(Convert(ex.Status), ex.Message);
        }

        public static Result GetResult(Exception ex)
        {
            // Uses the full exception mapping, including inner exceptions, but keeps the outer
            // exception's message.
            ErrorCode error = Convert(ex);

            string message = ex.Message;
            return new Result(error, message);
        }

        public static T InvokeSynchronousBackgroundThread<T>(Func<object, T> func, object state)
        {
            T result = default(T);
            Exception error = null;

            // Blocks the caller until func has run on a thread pool thread; the event is set in
            // finally, so the wait ends even when func throws, and the captured exception is then
            // rethrown on the calling thread.
            using (var mre = new ManualResetEventSlim(false))
            {
                ThreadPool.QueueUserWorkItem((o) =>
                {
                    try
                    {
                        result = func(o);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        mre.Set();
                    }
                }, state);

                mre.Wait();
            }
            if (error != null)
            {
                throw error;
            }
            return result;
        }
    }
}
