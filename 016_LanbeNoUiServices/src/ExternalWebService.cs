/*
 * Pairs a display name with a web address. Both are checked at construction and cannot change
 * afterwards.
 */
using System;
using System.ComponentModel;

using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    [Localizable(false)]
    public class ExternalWebService : IExternalWebService
    {
		public ExternalWebService(string displayName, string address)
		{
			// An empty name is rejected, but a whitespace-only name passes, unlike the address
			// check below.
			if (String.IsNullOrEmpty(displayName)){ throw new NullReferenceException("displayName"); }
			if (String.IsNullOrWhiteSpace(address)){ throw new NullReferenceException("address"); }

			this.DisplayName = displayName;
			// Parsing a relative or malformed address throws UriFormatException.
			this.Address = new Uri(address);
		}

		public ExternalWebService(string displayName, Uri address)
		{
			if (String.IsNullOrEmpty(displayName)){ throw new NullReferenceException("displayName"); }
			if (address == null) { throw new NullReferenceException("address"); }

			this.DisplayName = displayName;
			this.Address = address;
		}

		public string DisplayName{ get; }
        public Uri Address{ get; }

		public override string ToString()
        {
			return $"'{this.DisplayName}' : '{this.Address}'";
        }
    }
}
