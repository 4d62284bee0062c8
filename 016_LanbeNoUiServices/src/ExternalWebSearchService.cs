/*
 * Opens a configured web search service with a search term placed into its address. SearchAsync
 * asks the provider for the service to use, builds the address with FormatWebServiceSearchAddress
 * and starts it as a process on a worker thread. Launch errors are logged rather than thrown. An
 * empty or whitespace term throws before anything runs, and when no service is returned the call
 * does nothing.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Welnolin;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    public class ExternalWebSearchService : IExternalWebSearchService
    {
		private readonly LogWriter _log;
        private readonly ExternalWebServiceProvider _webServiceProvider;

        /// <summary>
        /// Marks where the escaped search term goes in a service address; it is matched
        /// case-insensitively.
        /// </summary>
        private const string NumberParameter = "{NUMBER}";

        public ExternalWebSearchService()
		{
            _log = Platform.Current.GetLogWriter("search")["ExternalWebSearch"];

			if (this._log.IsDebugEnabled)
			{
                _log.Debug("Initializing..");
            }

            _webServiceProvider = new ExternalWebServiceProvider();

			if (this._log.IsDebugEnabled)
			{
                _log.Debug("Initialized..");
            }
		}

        public IExternalWebServiceProvider WebserviceProvider
        {
            get { return _webServiceProvider; }
        }

        public async Task SearchAsync(string searchParam)
        {
			if (String.IsNullOrWhiteSpace(searchParam))
			{
				throw new ArgumentNullException("searchParam");
			}

			var webService = _webServiceProvider.GetServiceToUse();
			if (webService == null) return;

			// Launching runs in a thread-pool task, so the caller's thread is not held while the
			// process starts.
			await Task.Run(() =>
				{
					Process process = new Process();

					try
					{
						if (this._log.IsVerboseEnabled)
						{
                            _log.Verbose($"Launching '{webService.DisplayName}' '{webService?.Address}' with '{searchParam}'");
                        }

						var fullAddress = FormatWebServiceSearchAddress(webService.Address.ToString(), searchParam);
                        if (this._log.IsVerboseEnabled)
                        {
                            _log.Verbose("Using search uri: '" + fullAddress + "'");
                        }

                        // The full address is given as the file to start, with no arguments.
                        process.StartInfo = new ProcessStartInfo(fullAddress);
						var success = process.Start();

						if (this._log.IsDebugEnabled)
						{
							string msg = success ? "Successfully launched '" + webService.DisplayName + "'" :	$"Failed to launch '{webService.DisplayName}', process returned: '{process.ExitCode}'";

                            _log.Debug(msg);
						}
					}
					catch (Exception ex)
					{
                        _log.Error("Failed to launch webservice '" + webService.DisplayName + "' to search for: '" + searchParam + "'", ex);

					}
					finally
					{
						process?.Dispose();
					}
				}).SuppressContextFlow();
        }

        private static string FormatWebServiceSearchAddress(string address, string searchParam)
        {
			if (String.IsNullOrWhiteSpace(address))
			{
				throw new ArgumentNullException("address");
			}

			if (String.IsNullOrWhiteSpace(searchParam))
			{
				throw new ArgumentNullException("searchParam");
			}

			// The term is percent-escaped, so "+1 555" becomes "%2B1%20555" before it is inserted.
			string escapedParam = Uri.EscapeDataString(searchParam);

			// The upper-case check and the ignore-case IndexOf let "{number}" match too, and only
			// the first occurrence is replaced. For example, "lookup?q={NUMBER}&a=1" with "123"
			// gives "lookup?q=123&a=1".
			if (address.ToUpper().Contains(NumberParameter))
            {
                int index = address.IndexOf(NumberParameter, StringComparison.InvariantCultureIgnoreCase);

                string before = address.Substring(0, index);
                string after = address.Substring(index + NumberParameter.Length);

                return before + escapedParam + after;
            }

			// With no placeholder the term is appended, so "lookup?q=" with "123" gives
			// "lookup?q=123".
			return address + escapedParam;
        }
    }
}
