/*
 * Reports the MAC address of the first network interface that is up and is either Ethernet or
 * Wi-Fi, formatted with colons; when no interface qualifies, the result is empty.
 */
using Diagnostics.Abstractions;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Diagnostics.Providers
{
    class NetworkDetailsAnalyticsDataProvider : IAnalyticsDataProvider
    {
        public string Category => "Network";

        public Task<Dictionary<string, object>> GetData()
        {
            var NetworkDetails = new Dictionary<string, object>();

            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet && networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    NetworkDetails.Add("Mac_Address", FormatMacAddress(networkInterface.GetPhysicalAddress().ToString()));
                    // Stops at the first match, so later interfaces are never examined and only
                    // one address is stored.
                    break;
                }
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    NetworkDetails.Add("Mac_Address", FormatMacAddress(networkInterface.GetPhysicalAddress().ToString()));
                    break;
                }
            }

            return Task.FromResult(NetworkDetails);
        }

        private string FormatMacAddress(string macAddress)
        {
            // The regex splits after every two characters except at the end, so "001A2B3C4D5E"
            // becomes "00:1A:2B:3C:4D:5E".
            return string.Join(":", Regex.Split(macAddress, @"(?<=\G.{" + 2 + "})(?!$)"));
        }
    }
}
