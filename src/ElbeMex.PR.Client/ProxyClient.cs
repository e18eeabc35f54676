/*
 * Finds the local PR service by probing each port of the configured comma-separated range on
 * loopback, then reads the trusted-domain list from the first port that answers.
 * GetActiveDomainList sends PRS/ConnectPRService through Get to each port in turn. A WebException
 * means there is no service on that port, and the loop moves on. The first success fetches
 * PRS/ActiveDomainList from the same base URL and deserializes the JSON into TrustedDomain. If no
 * port answers, it throws InvalidOperationException.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using NLog;

namespace ElbeMex.PR.Client
{
    /// <summary>
    /// Client of the local PR (port redirection) service. The service listens on the first free port of its port range,
    /// so the client tries the same range (appSetting PRServicePortNumberRange, comma-separated) on loopback until one
    /// answers PRS/ConnectPRService.
    /// </summary>
    public static class ProxyClient
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const int TimeoutMilliseconds = 5000;

        /// <summary>
        /// Read from appSettings once, at type initialization; setting it changes the ports that
        /// later calls probe.
        /// </summary>
        public static string PortNumberRange { get; set; } = ConfigurationManager.AppSettings["PRServicePortNumberRange"];

        public static TrustedDomain GetActiveDomainList()
        {
            // Blank entries are skipped, so "5000,,5001" tries 5000 and then 5001, and a null
            // setting goes straight to the throw. A non-numeric entry throws FormatException here.
            foreach (int port in (PortNumberRange ?? string.Empty).Split(',').Where(p => p.Trim() != string.Empty).Select(p => Convert.ToInt32(p)))
            {
                string baseUrl = $"http://localhost:{port}/PRS/";
                try
                {
                    Get(baseUrl + "ConnectPRService");
                }
                catch (WebException e)
                {
                    Logger.Debug($"No PR service at {baseUrl}: {e.Message}");
                    continue;
                }
                // A failure of this second request is not caught, so it reaches the caller instead
                // of moving to the next port.
                string body = Get(baseUrl + "ActiveDomainList");
                Logger.Info($"Trusted domain list read from {baseUrl}");
                return JsonConvert.DeserializeObject<TrustedDomain>(body);
            }
            throw new InvalidOperationException($"The PR service answers on none of the ports {PortNumberRange}");
        }

        private static string Get(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UseDefaultCredentials = true;
            // The timeout bounds each probe, so a silent port delays the search by about five
            // seconds.
            request.Timeout = TimeoutMilliseconds;
            // GetResponse throws WebException for refused connections, timeouts and error
            // statuses, which is what the probe loop catches.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
