/*
 * Keeps an in-memory cache of user records keyed by phone extension, each holding contact details,
 * a profile-picture URI, a download status and a frozen bitmap. Three public lookups take a user
 * data object, a data object reference or a bare extension. Each checks the cache first and raises
 * ImageDownloadStatusChanged when a cached record is returned; otherwise it builds a record and,
 * if a picture URI is known, downloads a 96x96 JPEG through the web reader. The bare-extension
 * path also queries the client core through a "tel:" URI and raises UserDataLoaded. The cache is
 * emptied on most logon-state changes and on dispose.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Welnolin;
using Welnolin.IO;
using Welnolin.Web;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using System.Collections.Generic;
using Welnolin.LanbeNo.DataObjects.Classes;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Helpers;
using System.Linq;

namespace LanbeNo.Ui.Services
{
    public class UserDataService : IUserDataService, IDisposable
    {
        private readonly LogWriter _log;
        private readonly WebReader _webReader;
        /// <summary>
        /// Cache keyed by extension; GetImageForUserDataObjectAsync writes through the indexer,
        /// overwriting any entry, while CreateUserWithExtensionAsync uses Add, which throws if the
        /// key already exists.
        /// </summary>
        private readonly IDictionary<string, IUserData> _users;
        /// <summary>
        /// Set only by a disposing Dispose call, so later calls return early.
        /// </summary>
        private bool _disposed;
        private readonly ClientService _clientService;

        public event EventHandler<ImageDataEventArgs> ImageDownloadStatusChanged;
        public event EventHandler<UserDataEventArgs> UserDataLoaded;


        public UserDataService()
        {
            _log = Platform.Current.GetLogWriter("Images");
            _users = new Dictionary<string, IUserData>();
            _webReader = Platform.Current.CreateWebReader();
            _clientService = ClientService.ClientContext;
            // Detached again in Dispose so the client context stops calling into a disposed
            // service.
            _clientService.LogonStateChanged += ClientService_OnLogonStateChanged;
            _log.Info("Image Service initialized.");

        }

        private void ClientService_OnLogonStateChanged(object sender, LogonStateEventArgs e)
        {
            // Any of these four states empties the cache, so records and images from one session
            // are never served in the next; other states keep it.
            if (e.NewState == LogonState.LoggedOff || e.NewState == LogonState.LoggedOn || e.NewState == LogonState.RetryingToLogon || e.NewState == LogonState.LoggingOn)
            {
                try
                {
                    if (_users.Any())
                        _users.Clear();
                }
                catch (Exception err)
                {
                    _log.Error("Exception trying to clear User data during logoff", err);
                }
            }
        }

        /// <summary>
        /// Resolves the reference and copies extension, mail, picture URI and object id from the
        /// user, buddy or contact it points to; returns null for a null or unresolvable reference
        /// or any other class. The record is not added to the cache.
        /// </summary>
        private async Task<IUserData> CreateWPUserFromDataObjectRefAsync(DataObjectReference dataObjectReference)
        {
            IUserData wpuser = null;
            if (dataObjectReference == null)
                return null;
            var doO = await dataObjectReference.ResolveAsync().ConfigureAwait(false);
            if (doO == null)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose(string.Format("Failed to resolve dataobject reference '{0}'", dataObjectReference));
                return null;
            }
            // Switches on the reference's ObjectClass, not the resolved object's type, so the As*
            // conversion is assumed to match it.
            switch (dataObjectReference.ObjectClass)
            {
                case "user":
                    {
                        var du = doO.AsUser();
                        wpuser = new UserData()
                        {
                            Extension = du.Extension,
                            Email = du.MailAddress,
                            ProfilePictureUri = du.ProfilePictureUri,
                            UserObjectId = du.ObjectId,

                        };
                    }
                    break;
                case "buddy":
                    {
                        var db = doO.AsBuddy();
                        wpuser = new UserData()
                        {
                            Extension = db.Extension,
                            Email = db.MailAddress,
                            ProfilePictureUri = db.ProfilePictureUri,
                            UserObjectId = db.User.ObjectId,

                        };
                    }
                    break;
                case "contact":
                    {
                        var dc = doO.AsContact();
                        var du = dc.AsUser();
                        wpuser = new UserData()
                        {
                            Extension = dc.Extension,
                            Email = dc.MailAddress,
                            ProfilePictureUri = dc.ProfilePictureUri,
                            UserObjectId = du?.ObjectId ?? string.Empty,

                        };
                    }
                    break;
            }
            return wpuser;
        }

        /// <summary>
        /// Serves the image for a user data object, using the cache when it already holds an image.
        /// A cached entry with a picture URI is downloaded again, and a new entry built from the
        /// object is cached when none exists.
        /// </summary>
        public async Task<BitmapImage> GetImageForUserDataObjectAsync(UserDataObject userDataObject)
        {
            if (userDataObject == null)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("Ignoring GetImageForUserDataObject because dataObject is null.");
                return null;
            }
            // The context is checked before the cache here, so without a context even cached
            // images are not returned.
            if (_clientService.Context == null)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("  No context when querying image for extension '" + userDataObject.Extension + "'.");
                return null;
            }
            string extension = userDataObject.Extension;
            if (string.IsNullOrWhiteSpace(extension))
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("  No extension given when querying image for extension.");
                return null;
            }
            IUserData knownUserData = null;
            // When HaveExtension is false the cache lookup is skipped and the block below stores a
            // fresh record under the same key, replacing any cached one.
            if (userDataObject.HaveExtension)
            {
                knownUserData = ImageForExtension(extension);
                if (knownUserData?.Image != null)
                {
                    ImageDownloadStatusChanged?.Invoke(this, new ImageDataEventArgs(knownUserData.Image, knownUserData.DownloadStatus, knownUserData.UserObjectId, extension));
                    return knownUserData.Image;
                }
            }
            // A cached record without an image is kept as it is, status and URI included, and only
            // re-downloaded below if it has a picture URI.
            if (knownUserData == null)
            {
                knownUserData = new UserData()
                {
                    Extension = extension,
                    Email = userDataObject.MailAddress,
                    ProfilePictureUri = userDataObject.ProfilePictureUri,
                    UserObjectId = userDataObject.ObjectId,
                };
                _users[extension] = knownUserData;

            }
            // Without a picture URI nothing is downloaded and the cached record's image stays
            // null.
            if (knownUserData.ProfilePictureUri != null)
            {
                await DownloadImageForExtensionAsync(knownUserData).ConfigureAwait(false);
            }

            return knownUserData?.Image;
        }

        public async Task<BitmapImage> GetImageForUserDataObjectRefAsync(DataObjectReference dataObjectReference)
        {
            if (dataObjectReference == null)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("Ignoring GetImageForUserDataObjectRefAsync because dataObjectReference is null.");
                return null;
            }
            // Only these three classes are handled; any other reference yields null without
            // resolving it.
            string id = dataObjectReference.ObjectClass;
            if (id == "user" || id == "buddy" || id == "contact")
            {

                var wpUser = await CreateWPUserFromDataObjectRefAsync(dataObjectReference).ConfigureAwait(false);
                if (wpUser == null)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("Failed to convert UserDataObject into WPUser");
                    return null;
                }
                IUserData knownUserData = null;
                // An extension on the reference is used only to find a cached image; the record
                // built from the reference is never stored.
                if (wpUser.HaveExtension)
                {
                    knownUserData = ImageForExtension(wpUser.Extension);
                }
                if (knownUserData?.Image != null)
                {
                    ImageDownloadStatusChanged?.Invoke(this, new ImageDataEventArgs(knownUserData.Image, knownUserData.DownloadStatus, knownUserData.UserObjectId, knownUserData.Extension));
                    return knownUserData.Image;
                }
                // Unlike the data object path, the context is checked after the cache, so cached
                // images are still served while logged off.
                if (_clientService.Context == null)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  No context when querying image for extension '" + wpUser.Extension + "'.");
                    return null;
                }
                if (wpUser.ProfilePictureUri != null)
                {
                    // Downloads into the temporary record, so a later call for the same extension
                    // misses the cache and downloads again.
                    await DownloadImageForExtensionAsync(wpUser).ConfigureAwait(false);
                }

                return wpUser.Image;
            }
            return null;
        }

        public async Task<BitmapImage> GetImageForExtensionAsync(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("Ignoring GetSafeImageForExtensionAsync because extension.IsNullOrWhiteSpace.");
                return null;
            }
            if (_log.IsVerboseEnabled)
                _log.Verbose("Querying cache for image for extension '" + extension + "'.");
            // Any cached record is returned, even one whose image is null because its query or
            // download failed, so that extension is not retried until the cache is cleared.
            IUserData wi = ImageForExtension(extension);
            if (wi != null)
            {
                _log.Info($"Image found for extension '{extension}' with status '{wi.DownloadStatus}'.");
                ImageDownloadStatusChanged?.Invoke(this, new ImageDataEventArgs(wi.Image, wi.DownloadStatus, wi.UserObjectId, wi.Extension));
                return wi.Image;
            }
            if (_clientService.Context == null)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("  No context when querying image for extension '" + extension + "'.");
                return null;
            }
            // Creates and caches the record before its query completes; failures leave it in the
            // cache marked DownloadFailed.
            wi = await CreateUserWithExtensionAsync(extension)
                .ConfigureAwait(false);
            if (wi?.ProfilePictureUri != null)
            {
                await DownloadImageForExtensionAsync(wi)
                    .ConfigureAwait(false);
            }

            return wi?.Image;
        }
        /// <summary>
        /// Adds the record to the cache before the core query, then fills mail, picture URI and
        /// object id from the returned user; on a failed query, null value or non-user result it
        /// returns the record marked DownloadFailed. The context is captured before the extension
        /// check, and GetImageForExtensionAsync has already confirmed it is not null.
        /// </summary>
        private async Task<IUserData> CreateUserWithExtensionAsync(string extension)
        {
            var wpc = _clientService.Context;
            if (string.IsNullOrWhiteSpace(extension))
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("Ignoring CreateUserWithExtensionAsync because extension.IsNullOrWhiteSpace.");
                return null;
            }
            var wi = new UserData()
            {
                Extension = extension,
            };
            _users.Add(extension, wi);
            // The extension is queried as a telephone URI, e.g. "1234" becomes "tel:1234".
            var output = await wpc.Core.QueryDataObjectAsync(new Uri("tel:" + extension)).ConfigureAwait(false);
            if (output.Result.Code != Welnolin.ErrorCode.Success)
            {
                wi.DownloadStatus = ImageDownloadStatus.DownloadFailed;
                _log.Warn($"Failed to query DataObject '{extension}', {output.Result.Code}.");
                return wi;
            }
            if (output.Value == null)
            {
                wi.DownloadStatus = ImageDownloadStatus.DownloadFailed;
                _log.Warn($"Failed to query DataObject '{extension}', {output.Result.Code} but Value is null.");
                return wi;
            }
            var du = output.Value.AsUser();
            if (du == null)
            {
                wi.DownloadStatus = ImageDownloadStatus.DownloadFailed;
                _log.Warn($"Failed to query DataObject '{extension}', returned object is of type {output.Value.GetType()} when expecting UserDataObject.");
                return wi;
            }
            wi.Email = du.MailAddress;
            wi.ProfilePictureUri = du.ProfilePictureUri;
            wi.UserObjectId = du.ObjectId;
            // Raised before any download, so the event carries the record's current status and a
            // null image.
            UserDataLoaded?.Invoke(this, new UserDataEventArgs(wi.Extension, wi.UserObjectId, wi.Email, wi.ProfilePictureUri,
                wi.DownloadStatus, wi.Image));
            return wi;
        }
        /// <summary>
        /// Fetches the record's picture, validates and freezes it, stores it on the record and
        /// raises ImageDownloadStatusChanged; returns true only in that case. Status is set to
        /// Downloading first and becomes Downloaded or ImageInvalid; a failed fetch or an exception
        /// leaves it at Downloading.
        /// </summary>
        private async Task<bool> DownloadImageForExtensionAsync(IUserData wpi)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("Downloading image for user-id:'" + wpi.UserObjectId + "' ext:'" + wpi.Extension + "'.");
            wpi.DownloadStatus = ImageDownloadStatus.Downloading;
            if (wpi.ProfilePictureUri != null)
            {
                var builder = new UriBuilder(wpi.ProfilePictureUri);
                // UriBuilder.Query includes its leading '?', so the sizing parameters are appended
                // and the '?' trimmed before assignment; "?id=7" becomes
                // "id=7&width=96&height=96&quality=100&mode=2&accept=jpg".
                var query = builder.Query + "&width=96&height=96&quality=100&mode=2&accept=jpg";
                builder.Query = query.TrimStart('?');

                var uri = builder.Uri;
                try
                {
                    using (WebResult webResult = await _webReader.ReadAsync(uri: uri).ConfigureAwait(false))
                    {
                        if (webResult.Code == ErrorCode.Success)
                        {
                            // The key is the unmodified picture URI, without the sizing parameters
                            // added above.
                            var cacheKey = wpi.ProfilePictureUri.ToString() ?? "";
                            if (_log.IsVerboseEnabled)
                                _log.Verbose("Retrieving image for user-id:'" + wpi.UserObjectId + "' ext:'" +
                                             wpi.Extension + "' using cache-key: '" + cacheKey+"'.");
                            using (var photoStream = new MemoryStream())
                            {
                                // The whole response is buffered into memory before it is decoded.
                                await webResult.Stream.CopyToAsync(photoStream)
                                    .ConfigureAwait(false);
                                var image = await BitmapLoader.FromStreamAsync(cacheKey, photoStream)
                                    .ConfigureAwait(false);
                                // Width and height must both exceed 5, so a 1x1 or 5x5 result is
                                // treated as a placeholder and marked ImageInvalid.
                                if (image != null && image.Width > 5 && image.Height > 5)
                                {
                                    if (_log.IsVerboseEnabled)
                                        _log.Verbose(
                                            string.Format(
                                                "Photo for user-id:'{0}' ext:'{1}' retrieved, size is {2}x{3} with DPI {4}x{5}. ContentType '{6}' size {7} bytes with filename '{8}'.",
                                                wpi.UserObjectId, wpi.Extension, image.Width, image.Height, image.DpiX,
                                                image.DpiY, webResult.ContentType, webResult.ContentLength, webResult.FileName));
                                    // A frozen BitmapImage can be read from any thread, which
                                    // matters because the continuations above run without the
                                    // caller's context.
                                    image.Freeze();
                                    wpi.Image = image;
                                    wpi.DownloadStatus = ImageDownloadStatus.Downloaded;
                                    _log.Info("  Picture seems ok!");
                                    ImageDownloadStatusChanged?.Invoke(this, new ImageDataEventArgs(wpi.Image, wpi.DownloadStatus, wpi.UserObjectId, wpi.Extension));
                                    return true;
                                }
                                _log.Warn("  Picture seems invalid, discarding...");
                                wpi.DownloadStatus = ImageDownloadStatus.ImageInvalid;
                            }
                        }
                        else
                        {
                            _log.Warn(string.Format(
                                "Unable to fetch Photo for extension '{0}', error {1} '{2}'.",
                                wpi.Extension, webResult.Code, webResult.Message));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed; the method falls through and returns
                    // false.
                    _log.Error($"Error while downloading image for {wpi}",ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Plain cache lookup that returns the stored record whatever its status or image; callers
        /// reject null or blank extensions before calling, since the dictionary throws on a null
        /// key.
        /// </summary>
        private IUserData ImageForExtension(string extension)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("Querying cache for image for extension:'" + extension + "'.");
            if (_users.TryGetValue(extension, out var entry))
            {
                _log.Info($"Image found for extension:'{extension}' with status '{entry.DownloadStatus}'.");
                return entry;
            }
            if (_log.IsVerboseEnabled)
                _log.Verbose("No image found in cache for extension:'" + extension + "'");

            return null;
        }


        /// <summary>
        /// Standard dispose pattern: managed cleanup runs only when disposing is true, and only
        /// that call marks the service disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            if (disposing)
            {
                // Dropping the handlers stops subscribers from being kept alive by this service.
                ImageDownloadStatusChanged = null;
                UserDataLoaded = null;
                _clientService.LogonStateChanged -= ClientService_OnLogonStateChanged;
                _webReader?.Dispose();
                _users.Clear();
            }
            _disposed = disposing;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }

}
