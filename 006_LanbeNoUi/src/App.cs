namespace LanbeNo.Ui
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Runtime;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Markup;
    using System.Windows.Media;

    using Welnolin;
    using Welnolin.IO;
    using Welnolin.Log;
    using Welnolin.Runtime.Platform.ClassicWindowsDesktop;

    using LanbeNo.Ui.Infrastructure;
    using LanbeNo.Ui.Infrastructure.Helpers;
    using LanbeNo.Ui.Services;

    using ModuleMainWindow;

    /// <summary>
    ///  The main application for LanbeNo.
    /// </summary>
    public partial class App : Application, ILanbeNoApplication
    {
        /// <summary>
        /// Gets if the application is running with a custom theme or not.
        /// </summary>
        public bool UsingCustomTheme { get; private set; }

        /// <summary>
        /// Called when the application has started up.
        /// </summary>
        /// <param name="e">The events associated with this event.</param>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Change thread name to main thread. Needed for logging purposes.
            Thread.CurrentThread.Name = "MainThread";

            // Change working directory to the LanbeNo installation directory.
            // This gives us more robust use when configuring.
            DirectoryInfo lanbeNoDirectory = AppInfo.GetApplicationDirectory();
            // Without an application directory the working directory stays as it was.
            if (lanbeNoDirectory != null)
            {
                Environment.CurrentDirectory = lanbeNoDirectory.FullName;
            }

            // Define the application instance specifically
            var appArgs = this.ParseArgs(e.Args);
            // Arguments are parsed before the platform exists because the instance name has to be
            // known when the settings are created.
            var settings = LanbeNoPlatformSettings.Initialize(this.GetInstanceName(appArgs));
            settings.Application = new SingleInstanceApplication();

            // Initialize the platform
            CWDPlatform.Initialize(settings);
            // The result is only acted on further down, after culture and logging are set up, so
            // that the messages below can be logged.
            var configureResult = Platform.Current.Configure();

            // Set the current active culture of the application.
            ConfigureApplicationCulture();

            var log = Platform.Current.GetLogWriter("LanbeNo");
            var uilog = Platform.Current.GetLogWriter("ui");

            try
            {
                // Get enviroment variable
                var variable = Environment.GetEnvironmentVariable(settings.ApplicationName + "_DONT_SEND_LOGS");
                // Any value of the variable suppresses uploads. Only its presence is tested.
                if (variable != null)
                {
                    log.Verbose("Suppressing automatic uploading of crash logs.");
                    LogService.UploadOnCrash = false;
                }
            }
            catch (Exception ex)
            {
                // Failure to read the variable is logged, and startup continues with uploads left
                // as they were.
                Platform.Current.GetLogWriter("Error").Error("Error trying to read environment variable to suppress send crash logs", ex);
            }

            // Handle result, this determines how and if the application
            // gets started.
            switch (configureResult.Value)
            {
                case PlatformConfigureResult.Start:
                    // A failed cache clear is only logged and does not stop startup.
                    if (Platform.Current.Networking.ClearHttpCache(null, false))
                    {
                        log.Info("Successfully cleared the http cache");
                    }
                    else
                    {
                        log.Warn("Failed to clear user http cache");
                    }
                    break;

                case PlatformConfigureResult.Exit:
                    Platform.Current.GetLogWriter("Update")
                        .Info("Previous instance detected, shutting down me myself and I.");

                    // The platform is disposed before Environment.Exit. The return after Exit is
                    // there only because a switch section must end with a jump.
                    Platform.Current.Dispose();
                    Environment.Exit(0);
                    return;

                case PlatformConfigureResult.UnhandledException:
                    MessageBox.Show(
                        string.Format(
                            "Unable to start LanbeNo.{0}{1}ErrorCode: {2}{3}{4}Message: '{5}'.",
                            Environment.NewLine,
                            Environment.NewLine,
                            configureResult.Code,
                            Environment.NewLine,
                            Environment.NewLine,
                            configureResult.Message),
                        "LanbeNo Exception",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                    // Returning here skips base.OnStartup and the bootstrapper, so no shell is
                    // created.
                    return;

                default:
                    MessageBox.Show(
                        string.Format(
                            "Unable to start LanbeNo.{0}{1}Result: {2}{3}ErrorCode: {4}{5}{6}Message: '{7}'.",
                            Environment.NewLine,
                            Environment.NewLine,
                            configureResult.Value,
                            Environment.NewLine,
                            configureResult.Code,
                            Environment.NewLine,
                            Environment.NewLine,
                            configureResult.Message),
                        "LanbeNo cannot start",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                    return;
            }

            // Set server certificate validation callback.
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, certificate, chain, ssl) => ssl == SslPolicyErrors.None;


            // Enable or disable ui tracing
            PresentationTraceSources.Refresh();

            // Configure render mode.
            EnableSoftwareRenderingIfConfigured(uilog);

            // Load the configured theme.
            LoadConfiguredTheme();

            // Must call base on Startup before calling Initialize().
            base.OnStartup(e);

            // Load the application
            var bootstrapper = new Bootstrapper();
            // Credentials are saved only after the bootstrapper has run and the shell is up.
            bootstrapper.Run();
            // The first start's tel: / callto: arguments go the way a later start's do.
            settings.Application.ArgumentsReceived(e.Args);

            // If --login switch, update local credentialstore with specified arguments
            if (e.Args.Contains("--login"))
            {
                SaveCredentials(appArgs);
            }
        }

        /// <summary>
        /// Saves the specified credentials to commandline store as "Launch credentials".
        /// If failure occures, the application will exit.
        /// </summary>
        /// <param name="args">The credentials to store.</param>
        private void SaveCredentials(IReadOnlyDictionary<string, string> args)
        {
            var logger = Platform.Current.GetLogWriter("LanbeNo");

            // All three values are required. If any is missing the process exits with -1, even
            // though the shell has already been launched.
            if (!args.TryGetValue("--username", out var username) ||
                !args.TryGetValue("--password", out var password) ||
                !args.TryGetValue("--host", out var host))
            {
                logger.Info("Application was started with action --login but some arguments was not specified.");
                logger.Info("Please specify: --username <username> --password <password> --host <host>");
                Environment.Exit(-1);
                return;
            }

            try
            {
                // A host without a scheme is kept as a relative URI. Server and ServerList both
                // receive this single value.
                var hostUri = new Uri(host, UriKind.RelativeOrAbsolute);

                var store = ModuleMainWindowModule.Client.CreateCredentialStore();
                // A missing store only logs and returns without exiting. The "CredentialStore
                // updated" line is then not written.
                if (store == null)
                {
                    logger.Critical("Unable to load credentialstore to save launch credentials");
                    return;
                }

                // The store is loaded before the fields are overwritten, so stored fields not set
                // here keep their values.
                store.Load();
                store.Password = password;
                store.UserId = username;
                store.Server = hostUri.ToString();
                store.ServerList = hostUri.ToString();
                store.Save();

                // Always enable autologon
                LanbeNoSettings.SaveSetting("Logon", "AutoLogon", "true");
            }
            catch (Exception ex)
            {
                logger.Critical("Error when saving specified user credentials", ex);
                // Exiting here means the "CredentialStore updated" line is never reached after a
                // failure.
                Environment.Exit(-1);
            }

            logger.Info("CredentialStore updated");
        }

        /// <summary>
        /// Parses the specified argument array to a dictionary.
        /// </summary>
        /// <param name="arguments">The array to parse.</param>
        /// <returns>A dictionary representing the specified arguments.</returns>
        private Dictionary<string, string> ParseArgs(string[] arguments)
        {
            bool IsParamName(string s) => s.StartsWith("--", StringComparison.InvariantCulture);

            var dict = new Dictionary<string, string>();
            try
            {
                // A null array throws here and is swallowed, so the result is an empty dictionary.
                var length = arguments.Length;
                for (var i = 0; i < length; i++)
                {
                    var a = arguments[i];
                    if (IsParamName(a))
                    {
                        // Peek next arg which is the value
                        var ni = i + 1;
                        if (ni < length)
                        {
                            var n = arguments[ni];
                            if (!IsParamName(n))
                            {
                                // Keys are lowercased and values are kept as given. A later
                                // duplicate overwrites an earlier one. A switch that is last, or
                                // is followed by another "--" argument, is dropped. Any argument
                                // not after a switch is ignored.
                                dict[a.ToLowerInvariant()] = n;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return dict;
        }

        /// <summary>
        /// Gets the application instance name from the specified argument dictionary.
        /// </summary>
        /// <param name="dict">The arguments.</param>
        /// <returns>The instance name.</returns>
        private string GetInstanceName(IReadOnlyDictionary<string, string> dict)
        {
            const string key = "--appname";
            // A whitespace-only name counts as absent.
            if (dict != null && dict.TryGetValue(key, out var instanceName) && !string.IsNullOrWhiteSpace(instanceName))
            {
                return instanceName;
            }

            // Fallback is empty
            return "";
        }
        
        /// <summary>
        /// Applies the specified color theme to the application.
        /// </summary>
        /// <param name="theme">The themeinfo to apply.</param>
        /// <param name="logger">An optional logger.</param>
        /// <returns>True if the theme was applied successfully, otherwise false.</returns>
        public bool ApplyTheme(ThemeInfo theme, LogWriter logger = null)
        {
            if (theme == null)
            {
                throw new ArgumentNullException(nameof(theme));
            }

            try
            {
                ResourceDictionary resource;
                if (theme.IsCustom)
                {
                    // Load the theme from the configured location.
                    logger?.Verbose("Loading custom theme..");
                    resource = this.LoadThemeFromDisk(theme);
                }
                else
                {
                    // Load the theme from this assembly
                    logger?.Verbose("Loading builtin theme..");
                    // Built-in themes are resolved relative to this assembly, under "/Theme/".
                    resource = new ResourceDictionary { Source = new Uri("/Theme/" + theme.Filename, UriKind.Relative) };
                }

                // Finally apply the theme to the application
                Current.Resources.MergedDictionaries.Add(resource);

                return true;
            }
            catch (Exception ex)
            {
                Platform.Current.GetLogWriter("ui").Error("Error when changing theme to '" + theme?.DisplayName + "'", ex);
            }
            return false;
        }

        /// <summary>
        /// Loads the configured theme.
        /// </summary>
        private void LoadConfiguredTheme()
        {
            var log = Platform.Current.GetLogWriter("ui");

            var isVerbose = log.IsVerboseEnabled;
            try
            {
                if (isVerbose)
                {
                    log.Verbose("Loading theme configuration..");
                }

                // Load custom themes
                Themes.LoadCustomThemes();

                ThemeInfo theme = Themes.GetTheme(this.GetConfiguredThemeKeyOrDefaultThemeKey());
                if (theme == null)
                {
                    if (isVerbose)
                    {
                        log.Verbose("Did not find any registered theme configuration, defaulting built in default theme..");
                    }

                    // Default falls back to the builtin default theme
                    theme = Themes.DarkTheme;
                }

                if (theme != null)
                {
                    if (this.ApplyTheme(theme, log))
                    {
                        if (isVerbose)
                        {
                            log.Verbose($"Successfully loaded theme: '{theme}'");
                        }
                    }
                    else
                    {
                        log.Warn($"Failed to load theme: '{theme}'");

                        // Attempt to reset to the deafult theme
                        this.ApplyTheme(Themes.DarkTheme, log);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error when attempting to load configured theme", ex);
            }

            if (isVerbose)
            {
                log.Verbose("Finished loading themes");
            }
        }

        /// <summary>
        /// Gets the configured theme key. If no configured theme key was found or
        /// it was invalid, the builtin theme key is returned and set as the default theme.
        /// </summary>
        /// <returns>The configured theme key.</returns>
        private string GetConfiguredThemeKeyOrDefaultThemeKey()
        {
            // Load theming
            var shell = Platform.Current.Configuration.GetSubSection("Shell");
            if (shell.TryGetValue("Theme", out string theme))
            {
                // The value "built_in_default", matched case-insensitively, is rewritten to the
                // light theme. A missing key gets the dark theme. In both cases the new key is
                // persisted. WriteAsync is not awaited, and the returned key does not depend on
                // it.
                if (string.Equals(theme, "built_in_default", StringComparison.InvariantCultureIgnoreCase))
                {
                    theme = Themes.LightTheme.ConfigurationKey;
                    shell.Set("Theme", theme);
                    ((ConfigurationStorage)Platform.Current.Configuration).WriteAsync();
                }
            }
            else
            {
                theme = Themes.DarkTheme.ConfigurationKey;
                shell.Set("Theme", theme);
                ((ConfigurationStorage)Platform.Current.Configuration).WriteAsync();
            }
            return theme;
        }

        /// <summary>
        /// Loads the specifed theme resource from disk.
        /// </summary>
        /// <param name="theme">The theme to load.</param>
        /// <returns>The application resource.</returns>
        private ResourceDictionary LoadThemeFromDisk(ThemeInfo theme)
        {
            var themeFileLocation = theme.LoadThemeFile();
            if (themeFileLocation == null)
            {
                // No theme file was found for the specified theme.
                return null;
            }

            // Theme file located, Load resource
            try
            {
                // Setting Source loads and parses the file at once, so a malformed theme fails
                // here. UsingCustomTheme becomes true only once that has succeeded. A missing file
                // returns null and leaves the flag as it was.
                var resource = new ResourceDictionary { Source = new Uri(themeFileLocation.FullName, UriKind.Absolute) };
                this.UsingCustomTheme = true;
                return resource;
            }
            catch (Exception ex)
            {
                // Reset flag
                this.UsingCustomTheme = false;
                var error = "Failed to load configured theme: '" + themeFileLocation?.FullName + "'";

                Platform.Current.GetLogWriter("ui").Error(error, ex);
                // The user is told about the bad theme file. The caller still gets null.
                MessageBox.Show(error + Environment.NewLine + ex.Message, "Faulty theming configuration detected", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            return null;
        }

        /// <summary>
        /// Sets the current active culture of the application by the configured culture info.
        /// </summary>
        public static void ConfigureApplicationCulture()
        {
            var lang = LanbeNoSettings.GetSetting("Lang", "Culture", "default");

            var ci = CultureInfo.CurrentUICulture;

            // "default" keeps the current UI culture and changes no thread or element settings.
            if (!string.Equals(lang, "default", StringComparison.InvariantCultureIgnoreCase))
            {
                ci = new CultureInfo(lang);
                // The default-thread properties make threads started later inherit the culture.
                // The Current properties change only this thread.
                CultureInfo.DefaultThreadCurrentCulture = ci;
                CultureInfo.DefaultThreadCurrentUICulture = ci;
                CultureInfo.CurrentCulture = ci;
                CultureInfo.CurrentUICulture = ci;
                // OverrideMetadata may be applied only once per type, so this static method must
                // not run twice in a process with a non-default culture. The override makes XAML
                // elements format with the configured culture and not en-US.
                FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(ci.IetfLanguageTag)));
            }

            Platform.Current.Culture = ci;
        }

        /// <summary>
        /// Checks to see if the lanbeno configuration is configured to
        /// force software rendering only. If so, this forces the application
        /// into simplified rendering.
        /// </summary>
        /// <param name="log">The log to use for debugging.</param>
        private void EnableSoftwareRenderingIfConfigured(LogWriter log)
        {
            // Determine if we should force software render mode or not..
            // Since this application is UI intensive, it can take advantage of
            // hardware rendering.
            // Some users, like those running through a remote desktop system,
            // cannot properly use it.

            // What we do know, however, is that software only rendering is
            // less efficient than hardware acceleration.
            var tier = RenderCapability.Tier >> 16;

            string tierSupport;
            switch (tier)
            {
                case 0:
                    tierSupport = "Software Rendering Only";
                    break;

                case 1:
                    tierSupport = "Partial Hardware Acceleration";
                    break;

                default:
                    tierSupport = "Hardware Acceleration";
                    break;
            }

            log.Info($"This machine supports {tierSupport} ({tier})");

            // Allow configuration overrides..
            if (LanbeNoSettings.GetSetting("Shell", "EnableSoftwareRenderingOnly", false))
            {
                log.Info("Forcing Software only rendering, Since it have been enabled in registry, "
                       + "this may cause a sluggish experience..");
                // This applies to the whole process, so it has to be set before the bootstrapper
                // creates any window.
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            }
        }
    }
}
