/*
 * Reports whether a program with a fixed display name is installed, reading Is_Installed from the
 * shared installed-software index.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Diagnostics.Abstractions;

namespace Diagnostics.Providers
{
    public class CardServiceAnalyticsDataProvider : IAnalyticsDataProvider
    {

        public string Category => "Entrust_Card_Service";

        public async Task<Dictionary<string, object>> GetData()
        {
            var CardService = new Dictionary<string, object>();
            var entrustCardDetails = await InstalledSoftware.GetSoftwareDetails("Entrust");
            // False when the program is absent, and also when it is listed without an install
            // date, since the index then omits Is_Installed.
            CardService.Add("Is_Installed", entrustCardDetails.TryGetValue("Is_Installed", out var isInstalled) ? isInstalled : false);
            return CardService;
        }
    }
}
