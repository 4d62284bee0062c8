/*
 * Reports the number of headsets to the log service's call-home endpoint and returns whether it
 * answered Ok. The constructor makes sure an id exists under the Authentication settings, creating
 * and saving a new GUID when none is stored, so later instances reuse it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Welnolin;
using Welnolin.Log;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    public class CallHome
    {
        string _guid;

        public CallHome()
        {
            _guid = LanbeNoSettings.GetSetting<string>("Authentication", "Guid");

            if (string.IsNullOrWhiteSpace(_guid))
            {
                _guid = Guid.NewGuid().ToString();
                LanbeNoSettings.SaveSetting<string>("Authentication", "Guid", _guid);
            }
        }

        /// <summary>
        /// Sent as the decimal string value of the "headset" key.
        /// </summary>
        public int NumberOfHeadsets { get; set; }

        public async Task<bool> CallHomeAsync()
        {
            var result = await LogService.CallHomeAsync(new Dictionary<string, string>
            {
                {"headset", $"{NumberOfHeadsets}"}
            }).ConfigureAwait(false);

            return result.Code == ErrorCode.Ok;
        }
    }
}
