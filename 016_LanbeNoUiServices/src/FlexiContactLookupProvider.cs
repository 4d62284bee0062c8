using System;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Core;
using Welnolin.LanbeNo.DataObjects;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Looks phone numbers up in the server's directory (Core.SearchAsync) and resolves data object
    /// references to the name, extension and picture of the object.
    /// </summary>
    public sealed class FlexiContactLookupProvider : INameLookupProvider
    {
        private static readonly Guid ms_providerId = new Guid("5C1F0E52-3D4B-4F0A-9F57-8A0E2E6B1C11");

        private readonly IUserDataService _userDataService;
        private readonly LogWriter _log;

        public event EventHandler<NameLookupProviderStateChangedEventArgs> ProviderStateChanged;

        public event EventHandler<NameLookupProviderContactsLoadedEventArgs> ContactsLoaded;

        public FlexiContactLookupProvider(IUserDataService userDataService, WPContext context)
        {
            _userDataService = userDataService;
            Context = context;
            _log = Platform.Current.GetLogWriter(LanbeNoPlatformSettings.Logs.NameResolution)["Flexi"];
        }

        /// <summary>
        /// The context of the current logon; null while logged off, when nothing is found.
        /// </summary>
        public WPContext Context { get; set; }

        /// <summary>
        /// The directory is searched on the server, so there is nothing to load.
        /// </summary>
        public bool ContactsLoadCompleted => true;

        public Guid ProviderId => ms_providerId;

        public string Name => "Flexi";

        public void Initialize()
        {
            ProviderStateChanged?.Invoke(this, new NameLookupProviderStateChangedEventArgs(NameLookupProviderState.Initialized));
        }

        public async Task<ILanbeNoNameResolutionItem> SearchAsync(ILanbeNoSearchFilter searchData)
        {
            // Read once, so a logoff during the search cannot null the context between the check
            // and its use.
            var context = Context;
            if (context == null || string.IsNullOrWhiteSpace(searchData?.Phonenumber))
                return null;

            // Only the first hit is used, so one row is enough.
            var output = await context.Core.SearchAsync(new SearchArgs
            {
                PhoneNumber = searchData.Phonenumber,
                ExactPhoneNumberMatch = searchData.RequireExactMatch,
                MaxRows = 1
            }).SuppressContextFlow();

            // A failed search is logged and answered like a search without a match.
            if (!output)
            {
                _log.Warn($"Search for '{searchData.Phonenumber}' failed: {output.Result}");
                return null;
            }
            if (output.Value.Count == 0)
                return null;

            var item = output.Value[0];
            var reference = item.DataObjectReference;
            // Without a data object, the name comes from the item's text and the number from its
            // primary phone number; there is no picture.
            if (reference == null)
                return new NameResolutionItem(item.ToString(), item.PrimaryPhoneNumber, NameResolutionSource.Flexi);

            return await ResolveDataObjectReference(reference).SuppressContextFlow();
        }

        /// <summary>
        /// Any failure to resolve is logged and returns null, so a lookup never throws to its
        /// caller.
        /// </summary>
        public async Task<ILanbeNoNameResolutionItem> ResolveDataObjectReference(DataObjectReference dataObjectReference)
        {
            try
            {
                var dataObject = await dataObjectReference.ResolveAsync().SuppressContextFlow();
                if (dataObject == null)
                    return null;

                // The result is ignored: an object without an "ipPhone" value still resolves.
                dataObject.TryGetString("ipPhone", out string extension);
                // Without a user data service, the item carries no picture.
                var image = _userDataService == null ? null
                    : await _userDataService.GetImageForUserDataObjectRefAsync(dataObjectReference).SuppressContextFlow();
                return new NameResolutionItem(dataObject.CommonName, extension, NameResolutionSource.Flexi, image, dataObjectReference.ToString());
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to resolve {dataObjectReference}", ex);
                return null;
            }
        }
    }
}
