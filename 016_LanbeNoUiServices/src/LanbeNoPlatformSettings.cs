/*
 * Holds process-wide platform settings for the application: a fixed set of log source names, an
 * application identity built from an instance name, and version details read from the entry
 * assembly. One instance is kept in a static field; Initialize creates and stores it, and
 * GetInstance hands it back or throws if Initialize has not run yet. FromServerInfo stands apart:
 * it is static and turns a server address typed as text into WPPlatformSettings whose RemoteUri
 * points at that server. It adds a wss scheme when none is given and moves to http or https on
 * platforms without WebSocket support.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

using Welnolin;
using Welnolin.Log;
using Welnolin.LanbeNo;

using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    public class LanbeNoPlatformSettings : PlatformSettings
    {
        public static class Logs
        {
            public const string LanbeNo = "LanbeNo";
            public const string Ui = "UI";
            public const string ContentService = "ContentService";
            public const string Update = "Update";
            public const string Outlook = "Outlook";
            public const string User = "User";
            public const string Groups = "Groups";
            public const string Monitor = "Monitor";
            public const string Audio = "Audio";
            public const string Settings = "Settings";
            public const string Images = "Images";
            public const string Calls = "Calls";
            public const string NameResolution = "NameResolution";
            public const string Search = "Search";
            public const string Plantronics = "Plantronics";
            public const string Headset = "Headset";
            public const string Jabra = "Jabra";
            public const string Health = "Health";
            public const string MediaPlayerRemote = "MediaPlayerRemote";
            public const string Sennheiser = "Sennheiser";
            public const string Contacts = "Contacts";
            public const string KuandoBusyLight = "BusyLight";
            public const string Yealink = "Yealink";
            public const string Main = "Main";
            public const string Lib = "Lib";
            public const string Discovery = "Discovery";
            public const string Connection = "Connection";

            /// <summary>
            /// Lists all 27 constants above, in a different order from their declarations, and is
            /// what LogSourceNames returns; a new constant must be added here too or it will not
            /// appear there.
            /// </summary>
            public static readonly string[] SourceNames = {LanbeNo, Ui, ContentService, Update, User, Groups, Monitor, Audio, Settings, Images, Calls, NameResolution, Search, Health, MediaPlayerRemote, Contacts, Outlook, KuandoBusyLight, Yealink, Plantronics, Headset, Jabra, Sennheiser, Main, Lib, Discovery, Connection};
        }

        private readonly string _instanceName;
        /// <summary>
        /// Set only by Initialize, without locking, and read by GetInstance.
        /// </summary>
        private static LanbeNoPlatformSettings _instance;

        /// <summary>
        /// Each call builds a new instance and replaces the stored one, so references obtained
        /// earlier from GetInstance keep pointing at the old instance.
        /// </summary>
        public static LanbeNoPlatformSettings Initialize(string instanceName)
        {
            _instance = new LanbeNoPlatformSettings(instanceName);

            return _instance;
        }

        public static LanbeNoPlatformSettings GetInstance()
        {
            if (_instance == null)
            {
                throw new InvalidOperationException($"{nameof(LanbeNoPlatformSettings)} have not been initialized, Configure must be called before {nameof(GetInstance)}");
            }

            return _instance;
        }

        public PlatformApplication Application { get; set; }

        private LanbeNoPlatformSettings(string instanceName)
        {
            // A blank or whitespace name falls back to "LanbeNo" and records that no custom
            // name was given.
            if (string.IsNullOrWhiteSpace(instanceName))
            {
                _instanceName = "LanbeNo";
                HaveCustomApplicationName = false;
            }
            else
            {
                _instanceName = instanceName;
                HaveCustomApplicationName = true;
            }
        }

        public string ApplicationId => "LanbeNo";

        public string ApplicationName => _instanceName;

        public bool HaveCustomApplicationName { get; }

        /// <summary>
        /// Opens a new read stream on the entry assembly's file every time it is read; the caller
        /// owns that stream and must dispose it.
        /// </summary>
        public Stream ApplicationStream => File.OpenRead(Assembly.GetEntryAssembly().Location);

        public LogLevel LogLevel => LogLevel.Trace;

        public Version ApplicationVersion => Assembly.GetEntryAssembly().GetName().Version;

        /// <summary>
        /// Indexes the first informational version attribute of the entry assembly, so an entry
        /// assembly without that attribute makes this property throw.
        /// </summary>
        public string ApplicationVersionSuffix => ((AssemblyInformationalVersionAttribute[])Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false))[0].InformationalVersion;

        public string[] LogSourceNames => Logs.SourceNames;

        public string ApplicationOwner => "Welnolin AB";

        public string CustomLogPath => null;

        public bool LogCurrentWorkingDirectory => false;

        /// <summary>
        /// A null, empty or whitespace text returns settings whose RemoteUri is left unset.
        /// </summary>
        public static WPPlatformSettings FromServerInfo(string textUri)
        {
            var settings = new WPPlatformSettings();

            if (string.IsNullOrWhiteSpace(textUri) == false)
            {
                textUri = textUri.Trim();
                if (textUri.Contains("://") == false)
                {
                    textUri = "wss://" + textUri;
                }

                var builder = new UriBuilder(textUri.Trim());
                // Only the scheme is replaced, keeping plain or secure. Host, port and path are
                // kept as they were.
                if (Platform.Current.Supports(PlatformFeature.WebSocket) == false)
                {
                    builder.Scheme = builder.Scheme == "ws" || builder.Scheme == "http" ? "http" : "https";
                }

                settings.RemoteUri = builder.Uri;
            }

            return settings;
        }
    }
}
