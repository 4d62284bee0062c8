/*
 * Provides the Windows desktop operating-system service: OS version and name detection, a precise
 * clock, autorun and URI-scheme registration in the registry, shell command launching, and system
 * notifications relayed as parameterless events. The constructor computes the version before the
 * name, because the name fallback depends on it, then subscribes handlers to SystemEvents and
 * NetworkChange. Dispose removes those subscriptions once, guarded by m_didUninitialize, whether
 * or not it was called with disposing. Each handler logs and goes through InvokeEvent, which
 * contains subscriber exceptions. Notifications with no public counterpart are only logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.Win32;

using Welnolin.Runtime;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop {
  /// <summary>
  /// One object serves both interfaces; Events simply returns this instance.
  /// </summary>
  internal sealed class _OperatingSystem : RuntimeObject, OperatingSystem, OperatingSystemEvents {
    #region public events

    public event EventHandler DisplaySettingsChanged;
    public event EventHandler DisplaySettingsChanging;
    public event EventHandler NetworkAvailabilityChanged;
    public event EventHandler SessionEnded;
    public event EventHandler SessionEnding;
    public event EventHandler SessionSwitch;
    public event EventHandler SystemResume;
    public event EventHandler SystemSuspend;
    public event EventHandler TimeChanged;

    #endregion
    #region public .ctor, properties, methods

    public _OperatingSystem(RuntimeObjectArgs args, CWDPlatform platform)
      : base(args) {
      m_version = GetOSVersion();
      m_name = GetOSName(m_version);
      m_platform = Environment.OSVersion.Platform.ToString();
      // The precise clock is used only from Windows 8 on, where GetSystemTimePreciseAsFileTime
      // exists. Earlier systems fall back to DateTime.UtcNow and DateTimeOffset.Now.
      m_haveHighprecisionTime = platform.CheckOSVersion(_WindowsVersion.Windows8);
      m_HotKeyManager = new _WindowsHotKeyManager(args["_WindowsHotKeyManager"]);
      // Subscribing last means every field is already set before any system notification can reach
      // a handler.
      InitializeWin32();
    }

    public DateTimeOffset DateTimeOffsetNow {
      get {
        // Local time is derived from the precise UTC reading and paired with the local zone's
        // offset at that same instant, so this stays consistent with DateTimeUtcNow.
        if (m_haveHighprecisionTime) {
          var now = DateTimeUtcNow;
          var offset = TimeZoneInfo.Local.GetUtcOffset(now);
          return new DateTimeOffset(now.ToLocalTime(), offset);
        }
        return DateTimeOffset.Now;
      }
    }

    public unsafe DateTime DateTimeUtcNow {
      get {
        if (m_haveHighprecisionTime) {
          long fileTimeUtc;
          // The API writes UTC FILETIME ticks straight into the local long; FromFileTimeUtc turns
          // them into a Utc-kind DateTime.
          Win32SDK.GetSystemTimePreciseAsFileTime(&fileTimeUtc);
          return DateTime.FromFileTimeUtc(fileTimeUtc);
        }
        return DateTime.UtcNow;
      }
    }

    public OperatingSystemEvents Events {
      get { return this; }
    }

    public HotKeyManager HotKeyManager {
      get { return m_HotKeyManager; }
    }

    [TODO]
    public bool IsAutoRunEnabled {
      get {
        var appName = Welnolin.Platform.Current.Settings.ApplicationName;
        // This only checks that a value named after the application exists under the current
        // user's Run key; the stored path is not compared with the running executable.
        var runOnceValue = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", appName, null);
        return (runOnceValue != null);
      }
    }

    public string Name {
      get { return m_name; }
    }

    public bool NetworkAvailable {
      get { return NetworkInterface.GetIsNetworkAvailable(); }
    }

    public string Platform {
      get { return m_platform; }
    }

    public Version Version {
      get { return m_version; }
    }

    public Result RegisterUriHandler(String scheme, string command, EventHandler<UriHandlerEventArgs> handler) {
      if (p_Log.IsVerboseEnabled) {
        p_Log.Verbose(String.Format("RegisterUriHandler({0}, {1}, {2})", scheme, command, handler));
      }
      if (String.IsNullOrEmpty(command)) {
        return new Result(ErrorCode.NotSupported, "Only 'command' is supported on this platform");
      }
      // %URI% is rewritten to %l, the shell placeholder for the launched URL, so app.exe "%URI%"
      // is stored as app.exe "%l".
      command = command.Replace("%URI%", "%l");
      try {
        // The key goes under the current user's Software\Classes, so no elevation is needed. The
        // default value, the empty URL Protocol value, the icon and the shell\open\command entry
        // together mark it as a URL protocol handler.
        var registryKeyPath = "SOFTWARE\\Classes\\" + scheme;
        using (var rootKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree)) {
          // CreateSubKey may return null; each key is written only when it was obtained, and
          // Success is returned either way.
          if (rootKey != null) {
            rootKey.SetValue(String.Empty, "URL:" + scheme + " Protocol");
            rootKey.SetValue("URL Protocol", String.Empty);
            using (var defaultIconKey = rootKey.CreateSubKey("DefaultIcon")) {
              if (defaultIconKey != null) {
                defaultIconKey.SetValue(String.Empty, "C:\\Windows\\System32\\url.dll,0");
              }
            }
            using (var shellOpenKey = rootKey.CreateSubKey(@"shell\open\command")) {
              if (shellOpenKey != null) {
                shellOpenKey.SetValue(String.Empty, command);
              }
            }
          }
        }
        p_Log.Info(String.Format("registered URI handler for scheme '{0}'; command: '{1}', handler: '{2}'", scheme, command, handler));
        return Welnolin.Result.Success;
      }
      catch (Exception e) {
        // Any registry exception becomes a Failure result that carries the exception message.
        p_Log.Warn("failed to register URI scheme: '" + scheme + "'", e);
        return new Result(ErrorCode.Failure, e.Message);
      }
    }

    public Result SetAutoRun(bool enabled) {
      if (p_Log.IsVerboseEnabled) {
        p_Log.Verbose(String.Format("SetAutoRun({0})", enabled));
      }
      try {
        // The Run key is opened writable. A null key from OpenSubKey or a failed write throws into
        // the catch and is returned as Failure.
        using (var runOnceKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true)) {
          var appName = Welnolin.Platform.Current.Settings.ApplicationName;
          if (enabled) {
            var assemblyPath = Assembly.GetEntryAssembly().Location;
            // The path is quoted so that a location containing spaces still starts as one
            // executable.
            var runOnceValue = "\"" + assemblyPath + "\"";
            runOnceKey.SetValue(appName, runOnceValue);
          }
          else {
            // Passing false suppresses the exception for a value that does not exist, so disabling
            // an already disabled autorun still succeeds.
            runOnceKey.DeleteValue(appName, false);
          }
        }
        return Welnolin.Result.Success;
      }
      catch (Exception e) {
        p_Log.Warn(String.Format("failed to set autorun state to {0}: {1}", enabled, e.Message));
        return new Result(ErrorCode.Failure, e.Message);
      }
    }

    public static void SetProcessPriority(ProcessPriorityClass priority) {
      using (var proc = Process.GetCurrentProcess()) {
        proc.PriorityClass = priority;
      }
    }

    public Result ShellExec(String command, bool async) {
      if (p_Log.IsVerboseEnabled) {
        p_Log.Verbose(String.Format("ShellExec({0}, {1})", command, async));
      }
      if (async) {
        // Async mode reruns this method synchronously on a thread-pool thread and returns Success
        // at once, so any later failure is only logged.
        ThreadPool.QueueUserWorkItem(_ => ShellExec((string)_, false), command);
        return Welnolin.Result.Success;
      }
      try {
        command = command.Trim();
        if (String.IsNullOrEmpty(command)) {
          return Welnolin.Result.Success;
        }
        var args = String.Empty;
        // Splits at the first space: the part before it is the program, and the rest, with leading
        // spaces trimmed, becomes the arguments. For example, notepad  a.txt gives notepad and
        // a.txt. After Trim the index is never 0, so a found space always yields a non-empty
        // program.
        var argsBegin = command.IndexOf(' ');
        if (argsBegin > 0) {
          args = command.Substring(argsBegin + 1).TrimStart();
          command = command.Substring(0, argsBegin);
        }
        // UseShellExecute lets the command be a document or URL opened by its associated program;
        // ErrorDialog has the shell show its own dialog if the launch fails.
        var psi = new ProcessStartInfo(command, args) {
          CreateNoWindow = true,
          ErrorDialog = true,
          UseShellExecute = true,
          WindowStyle = ProcessWindowStyle.Minimized
        };
        Process.Start(psi);
        return Welnolin.Result.Success;
      }
      catch (Exception e) {
        p_Log.Warn("failed to execute command [" + command + "]: " + e.Message);
        return new Result(ErrorCode.Failure, e.Message);
      }
    }

    protected override void Dispose(bool disposing) {
      // Base disposal runs first. Event lists are cleared only on explicit disposal, while
      // unsubscribing from the static system sources runs on both paths, since a static event
      // would otherwise keep this object reachable.
      base.Dispose(disposing);
      if (disposing) {
        m_HotKeyManager.Dispose();
        DisplaySettingsChanged = null;
        DisplaySettingsChanging = null;
        SessionEnded = null;
        SessionEnding = null;
        SessionSwitch = null;
        SystemResume = null;
        SystemSuspend = null;
        TimeChanged = null;
      }
      UninitializeWin32();
    }

    #endregion
    #region private properties, methods

    /// <summary>
    /// Set on the first UninitializeWin32 call so that repeated Dispose calls unsubscribe only
    /// once.
    /// </summary>
    private bool m_didUninitialize;
    private readonly bool m_haveHighprecisionTime;
    private readonly _WindowsHotKeyManager m_HotKeyManager;
    private readonly String m_name;
    private readonly String m_platform;
    private readonly Version m_version;

    /// <summary>
    /// Prefers the name reported by _OSInfo. Otherwise it returns the newest threshold the version
    /// reaches, checked from newest down: a version at or above the Windows 8.1 threshold but below
    /// Windows 10 gives Windows 8.1, and anything below XP gives Unknown.
    /// </summary>
    private static String GetOSName(Version version) {
      var osName = _OSInfo.GetOSName();
      if (!String.IsNullOrEmpty(osName)) {
        return osName;
      }
      if (version >= _WindowsVersion.Windows10) {
        return "Windows 10";
      }
      if (version >= _WindowsVersion.Windows81) {
        return "Windows 8.1";
      }
      if (version >= _WindowsVersion.Windows8) {
        return "Windows 8";
      }
      if (version >= _WindowsVersion.Windows7) {
        return "Windows 7";
      }
      if (version >= _WindowsVersion.WindowsVista) {
        return "Windows Vista";
      }
      if (version >= _WindowsVersion.WindowsXP) {
        return "Windows XP";
      }
      return "Unknown";
    }

    /// <summary>
    /// Tries _OSInfo first, then the kernel image in the system directory: its product version
    /// string if it parses, otherwise its four numeric file-version parts. Environment.OSVersion is
    /// used only when that file lookup throws.
    /// </summary>
    private static Version GetOSVersion() {
      var osVersion = _OSInfo.GetOSVersion();
      if (osVersion != null) {
        return osVersion;
      }
      try {
        var systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var ntKernelPath = Path.Combine(systemDirectory, "ntoskrnl.exe");
        var versionInfo = FileVersionInfo.GetVersionInfo(ntKernelPath);
        Version kernelVersion;
        if (Version.TryParse(versionInfo.ProductVersion, out kernelVersion)) {
          return kernelVersion;
        }
        return new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
      }
      catch (Exception) {
      }
      return Environment.OSVersion.Version;
    }

    private void InitializeWin32() {
      p_Log.Verbose("InitializeWin32()");
      SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
      SystemEvents.DisplaySettingsChanging += SystemEvents_DisplaySettingsChanging;
      SystemEvents.InstalledFontsChanged += SystemEvents_InstalledFontsChanged;
      SystemEvents.PaletteChanged += SystemEvents_PaletteChanged;
      SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
      SystemEvents.SessionEnded += SystemEvents_SessionEnded;
      SystemEvents.SessionEnding += SystemEvents_SessionEnding;
      SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
      SystemEvents.TimeChanged += SystemEvents_TimeChanged;
      SystemEvents.TimerElapsed += SystemEvents_TimerElapsed;
      SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
      SystemEvents.UserPreferenceChanging += SystemEvents_UserPreferenceChanging;
      NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
      NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
    }

    /// <summary>
    /// CallerMemberName supplies the calling handler's name, which is logged for every
    /// notification. A null handler, meaning no subscribers or a notification with no public event,
    /// ends after that log. A subscriber exception is logged as an error and swallowed, so it never
    /// reaches SystemEvents or NetworkChange, though later subscribers in the same list are
    /// skipped.
    /// </summary>
    private void InvokeEvent(EventHandler handler, [CallerMemberName] String callerName = null) {
      p_Log.Verbose(callerName);
      if (handler == null) {
        return;
      }
      try {
        handler(this, EventArgs.Empty);
      }
      catch (Exception e) {
        p_Log.Error(callerName + ": unhandled exception", e);
      }
    }

    private void NetworkChange_NetworkAddressChanged(Object sender, EventArgs e) {
      InvokeEvent(null);
    }

    private void NetworkChange_NetworkAvailabilityChanged(Object sender, NetworkAvailabilityEventArgs e) {
      p_Log.Info(String.Format("NetworkChange_NetworkAvailabilityChanged: e.IsAvailable={0}", e.IsAvailable));
      InvokeEvent(NetworkAvailabilityChanged);
    }

    private void SystemEvents_DisplaySettingsChanged(Object sender, EventArgs e) {
      InvokeEvent(DisplaySettingsChanged);
    }

    private void SystemEvents_DisplaySettingsChanging(Object sender, EventArgs e) {
      InvokeEvent(DisplaySettingsChanging);
    }

    private void SystemEvents_InstalledFontsChanged(Object sender, EventArgs e) {
      InvokeEvent(null);
    }

    private void SystemEvents_PaletteChanged(Object sender, EventArgs e) {
      InvokeEvent(null);
    }

    private void SystemEvents_PowerModeChanged(Object sender, PowerModeChangedEventArgs e) {
      p_Log.Info(String.Format("SystemEvents_PowerModeChanged: e.Mode={0}", e.Mode));
      // Only Resume and Suspend map to events; other power modes, such as a battery status change,
      // are just logged.
      if (e.Mode == PowerModes.Resume) {
        InvokeEvent(SystemResume);
      }
      else if (e.Mode == PowerModes.Suspend) {
        InvokeEvent(SystemSuspend);
      }
    }

    private void SystemEvents_SessionEnded(Object sender, SessionEndedEventArgs e) {
      p_Log.Info(String.Format("SystemEvents_SessionEnded: e.Reason={0}", e.Reason));
      InvokeEvent(SessionEnded);
    }

    private void SystemEvents_SessionEnding(Object sender, SessionEndingEventArgs e) {
      p_Log.Info(String.Format("SystemEvents_SessionEnding: e.Reason={0}", e.Reason));
      InvokeEvent(SessionEnding);
    }

    private void SystemEvents_SessionSwitch(Object sender, SessionSwitchEventArgs e) {
      p_Log.Info(String.Format("SystemEvents_SessionSwitch: e.Reason={0}", e.Reason));
      InvokeEvent(SessionSwitch);
    }

    private void SystemEvents_TimeChanged(Object sender, EventArgs e) {
      InvokeEvent(TimeChanged);
    }

    private void SystemEvents_TimerElapsed(Object sender, TimerElapsedEventArgs e) {
      InvokeEvent(null);
    }

    private void SystemEvents_UserPreferenceChanged(Object sender, UserPreferenceChangedEventArgs e) {
      p_Log.Info(String.Format("SystemEvents_UserPreferenceChanged: e.Category={0}", e.Category));
      InvokeEvent(null);
    }

    private void SystemEvents_UserPreferenceChanging(Object sender, UserPreferenceChangingEventArgs e) {
      p_Log.Info(String.Format("SystemEvents_UserPreferenceChanging: e.Category={0}", e.Category));
      InvokeEvent(null);
    }

    private void UninitializeWin32() {
      if (m_didUninitialize) {
        return;
      }
      m_didUninitialize = true;
      p_Log.Verbose("UninitializeWin32()");
      SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
      SystemEvents.DisplaySettingsChanging -= SystemEvents_DisplaySettingsChanging;
      SystemEvents.InstalledFontsChanged -= SystemEvents_InstalledFontsChanged;
      SystemEvents.PaletteChanged -= SystemEvents_PaletteChanged;
      SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
      SystemEvents.SessionEnded -= SystemEvents_SessionEnded;
      SystemEvents.SessionEnding -= SystemEvents_SessionEnding;
      SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
      SystemEvents.TimeChanged -= SystemEvents_TimeChanged;
      SystemEvents.TimerElapsed -= SystemEvents_TimerElapsed;
      SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;
      SystemEvents.UserPreferenceChanging -= SystemEvents_UserPreferenceChanging;
      NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
      NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
    }

    #endregion
  }
}
