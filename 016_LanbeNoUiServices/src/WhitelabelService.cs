/*
 * Supplies the user guide address and the localized what's-new HTML document. The constructor
 * first reads a saved user guide address from settings, falling back to a built default, and then
 * starts a remote XML configuration fetch through Forget instead of awaiting it. When that
 * configuration arrives, SetUserguideUri saves its address and updates UserGuideUri, which raises
 * a property change only when the value actually differs. Failures while loading, saving or
 * fetching are logged and leave the current address in place.
 */
using Welnolin;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    internal sealed class WhitelabelService<TParent> : ServiceBase<TParent>, IWhitelabelService, IDisposable where TParent : class
    {
        private Uri _userguideUri;
        private bool _disposed;
        private const string _integration = "wp";

        public WhitelabelService()
            : base(Platform.Current.GetLogWriter("LanbeNo")["whitelabel"])
        {
            if(Log.IsVerboseEnabled) Log.Verbose("initiating..");

            // Loaded synchronously so UserGuideUri has a value before the remote fetch finishes.
            _userguideUri = LoadOldUserGuideUri();

            LoadWhitelabelConfig().Forget();

        }

        Uri LoadOldUserGuideUri()
        {
            try
            {
                // If the stored text is not a valid absolute URI, the Uri constructor throws and
                // the default below is returned.
                return new Uri( LanbeNoSettings.GetSetting("whitelabel", "userguide-uri", GetDefaultUserguideUri().ToString()) );
            }
            catch(Exception ex)
            {
                Log.Error("Failed to load configured userguide uri", ex);
            }

            return GetDefaultUserguideUri();
        }

        static Uri GetDefaultUserguideUri()
        {
            // Version comes from the entry assembly's file version and language from the current
            // thread culture, for example lang=en under an English culture.
            return new Uri(
                "https://release.vendor.example/manual/"
                + "?app=lanbeno"
                + "&ver=" + FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion
                + "&lang=" + Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName
                + "&section="
                + "&platform=" + Platform.Current.OperatingSystem.Platform
                + "&platformver=" + Platform.Current.OperatingSystem.Platform
                );

        }

        public Uri UserGuideUri
        {
            get { return _userguideUri; }
            private set
            {
                // The static Equals tolerates null on either side, so a change from null still
                // raises the notification.
                if (!Equals(_userguideUri, value))
                {
                    _userguideUri = value;
                    OnPropertyChanged(nameof(UserGuideUri));
                }
                
            }
        }

        public Stream GetWhatsNewDocumentStream()
        {
            var asm = typeof(WhitelabelService<TParent>).Assembly;
            // Under a Swedish culture this looks for WhatsNew_sv.html; if that resource is absent,
            // the English one is used, and null is returned when neither exists.
            return asm.GetManifestResourceStream("LanbeNo.Ui.Services.Documents.WhatsNew_" + Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName + ".html")
                ?? asm.GetManifestResourceStream("LanbeNo.Ui.Services.Documents.WhatsNew_en.html");
        }

        void SetUserguideUri(Uri newUserGuideUri)
        {
            try
            {
                // Null and unchanged addresses are skipped, so nothing is saved and no change is
                // raised.
                if(newUserGuideUri != null && _userguideUri != newUserGuideUri)
                {
                    // The save happens before the property is set, so a failing save leaves
                    // UserGuideUri unchanged.
                    LanbeNoSettings.SaveSetting("whitelabel", "userguide-uri", newUserGuideUri.ToString());

                    if(Log.IsVerboseEnabled) Log.Verbose($"Saving new userguideuri: '{newUserGuideUri}'");

                    UserGuideUri = newUserGuideUri;
                }

            }
            catch(Exception ex)
            {
                Log.Error("Failed to save new userguide-uri", ex);
            }

        }

        async Task LoadWhitelabelConfig()
        {
            Log.Info("Requesting whitelabel configuration");

            using(var client = new HttpClient())
            try
                {

                    string version = Assembly.GetEntryAssembly().GetName().Version.ToString();
                    // The language is fixed here and does not follow the current culture.
                    string language = "se";

                    Uri config_url = new Uri($"https://whitelabel.vendor.example/lanbeno/{_integration}/?app={_integration}&version={version}&lang={language}");

                    // ConfigureAwait(true) resumes on the captured context, so the later
                    // UserGuideUri change notification is raised there.
                    var response = await client.GetAsync(config_url).ConfigureAwait(true);

                    if(!response.IsSuccessStatusCode)
                    {
                        Log.Error($"HTTP status {(int)response.StatusCode} {response.StatusCode} returned when retrieving whitelabel config");
                        return;
                    }

                    var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(true);

                  

                    var settings = new XmlReaderSettings();
                    // Disposing the reader therefore also closes the response stream.
                    settings.CloseInput = true;

                    var serializer = new XmlSerializer(typeof(WhitelabelConfig));

                    using(XmlReader reader = XmlReader.Create(stream, settings))
                    {
                        Log.Verbose("Deserializing new whitelabel configuration");

                        WhitelabelConfig config = (WhitelabelConfig)serializer.Deserialize(reader);

                        Log.Verbose("Successfully deserialized new whitelabel configuration");


                        // A missing UserGuideUrl element throws here and is logged by the catch
                        // below.
                        SetUserguideUri( config.UserGuideUrl.AddressUri );
                    }

                    Log.Info("Finished loading new whitelabel config");

                }
                catch(Exception ex)
                {
                    Log.Error("Error when retrieving whitelabel config", ex);
                }
            }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (Log.IsVerboseEnabled) Log.Verbose($"Disposing ..");

            // Only a Dispose(true) call marks the instance disposed; a call with false leaves
            // later calls free to run.
            this._disposed = disposing;

            base.Dispose(disposing);
        }


    }
}
