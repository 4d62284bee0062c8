/*
 * Stores and reads one username and password pair for each application as a generic entry in the
 * Windows Credential Manager. ReadCredentials and WriteCredentials both pass the caller's key
 * through GetTargetName, so an entry that one writes is found by the other. Passwords are held as
 * UTF-16 bytes: Convert(string) encodes them on write and Convert(byte[]) decodes them on read, so
 * the two must stay symmetric. When a native call fails, the failure is logged and returned as
 * null or false.
 */
using System;
using System.Net;
using System.Text;
using static Welnolin.Runtime.Platform.ClassicWindowsDesktop.Win32SDK;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Native
{
    /// <summary>
    /// Windows Credential Manager Managed Wrapper.
    /// </summary>
    internal static class _CredentialManager
    {
        private const CRED_TYPE CredType = CRED_TYPE.GENERIC;

        /// <summary>
        /// Returns null when no entry exists or the read fails. Otherwise it returns a new
        /// NetworkCredential built from managed copies of the native data.
        /// </summary>
        public static NetworkCredential ReadCredentials(LogWriter log, string key)
        {
            unsafe
            {
                CREDENTIAL* credPointer = null;

                // Every call maps to the target "Welnolin/" followed by the application name. For
                // an application named "Foo" the target is "Welnolin/Foo", so reads and writes
                // from the same application meet at the same entry.
                key = GetTargetName(key);

                if (log.IsVerboseEnabled)
                    log.Verbose("ReadCredentials: key=" + key);

                // Read in the credentials
                int ret;
                // The key string is pinned so that CredRead gets a stable pointer to its
                // characters for the whole call.
                fixed (char* p = key)
                    ret = Win32SDK.CredRead(p, CRED_TYPE.GENERIC, 0, &credPointer);
                // CredRead returns zero on failure. GetLastError is read at once, before any other
                // call can replace the error code.
                if (ret == 0)
                {
                    ret = Win32SDK.GetLastError();
                    // Error 1168 is the missing-entry case named in the message and is logged only
                    // at verbose level; every other code is a warning. Both paths return null.
                    if (ret == 1168)
                        log.Verbose("Win32SDK.CredRead failed: [1168] Element not found");
                    else
                        log.Warn($"Win32SDK.CredRead failed: [{ret}] {Win32SDK.FormatMessage(ret)}");
                    return null;
                }

                // Rip the bytes out of memory
                uint byteCount = credPointer->CredentialBlobSize;
                byte* passwordBytes = credPointer->CredentialBlob;
                // The blob is copied into a managed array because CredFree releases the native
                // memory below. A size of zero gives an empty array and so an empty password.
                var passwordBuffer = new byte[byteCount];
                for (int i = 0; i < byteCount; i++)
                    passwordBuffer[i] = passwordBytes[i];

                // Convert the important bits into strings
                string username = new string(credPointer->UserName);
                // Decodes as UTF-16, so a 6-byte blob becomes a 3-character password, matching
                // what WriteCredentials stored.
                string password = Convert(passwordBuffer);

                if (log.IsVerboseEnabled)
                    log.Verbose("ReadCredentials: found credentials; username=" + username);

                // Free, free, freedom
                Win32SDK.CredFree(credPointer);

                return new NetworkCredential(username, password);
            }
        }

        public static bool WriteCredentials(LogWriter log, string key, NetworkCredential credentials)
        {
            unsafe
            {
                key = GetTargetName(key);
                byte[] password = Convert(credentials.Password);

                if (log.IsVerboseEnabled)
                    log.Verbose("WriteCredentials: username=" + credentials.UserName);

                // Write the credentials
                int ret;
                // The password, target name, user name and comment stay pinned until CredWrite
                // returns, because the CREDENTIAL struct holds only raw pointers into them.
                fixed (byte* p = password)
                {
                    fixed (char* targetNamePtr = key)
                    fixed (char* userNamePtr = credentials.UserName)
                    fixed (char* commentPtr = Welnolin.Platform.Current.Settings.ApplicationName)
                    {
                        // Type must stay GENERIC to match the type that ReadCredentials passes to
                        // CredRead, or the read will not find this entry.
                        var cred = new CREDENTIAL
                        {
                            TargetName = targetNamePtr,
                            UserName = userNamePtr,
                            CredentialBlob = p,
                            CredentialBlobSize = (uint)password.Length,
                            AttributeCount = 0,
                            Attributes = null,
                            Comment = commentPtr,
                            TargetAlias = null,
                            Type = CRED_TYPE.GENERIC,
                            Persist = CRED_PERSIST.ENTERPRISE
                        };
                        ret = Win32SDK.CredWrite(&cred, 0);
                    }
                }
                if (ret == 0)
                {
                    ret = Win32SDK.GetLastError();
                    log.Warn($"Win32SDK.CredWrite failed: [{ret}] {Win32SDK.FormatMessage(ret)}");
                    return false;
                }
                return true;
            }
        }

        private static string Convert(byte[] blob)
        {
            return Encoding.Unicode.GetString(blob);
        }

        private static byte[] Convert(string text)
        {
            return Encoding.Unicode.GetBytes(text);
        }

        private static string GetTargetName(string key)
        {
            return "Welnolin/" + Welnolin.Platform.Current.Settings.ApplicationName;
        }
    }
}
