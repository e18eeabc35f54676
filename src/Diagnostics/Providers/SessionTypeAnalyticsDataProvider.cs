/*
 * Classifies the current Windows session, returning a dictionary that always holds
 * Running_Under_RDP plus at most one other flag set to true. The remote-session flag comes from
 * the injected IUser32 system metric, while the others come from the first three letters of the
 * SESSIONNAME environment variable. Server detection reuses OperatingSystemAnalyticsDataProvider
 * with a WindowsManagementAdapter that the constructor creates itself, and it waits synchronously
 * on that result.
 */
using Diagnostics.Abstractions;
using Diagnostics.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Diagnostics.Providers
{
    public class SessionTypeAnalyticsDataProvider : IAnalyticsDataProvider
    {
        private readonly IUser32 _user32;

        public readonly IWindowsManagementAdapter _windowsManagementAdapter;

        public SessionTypeAnalyticsDataProvider(IUser32 user32)
        {
            _windowsManagementAdapter = new WindowsManagementAdapter();
            _user32 = user32 ?? throw new ArgumentNullException(nameof(user32));
        }

        public string Category => "Session_Type";

        public Task<Dictionary<string,object>> GetData()
        {
            Dictionary<string,object> sessionType = new Dictionary<string,object>();
            // IsOSServer runs first, so its blocking OS query happens on every call, even when
            // SESSIONNAME is absent.
            bool isOSServer = IsOSServer();

            bool isRemoteSession = _user32.GetSystemMetrics(User32Constants.SystemMetrics.SM_REMOTESESSION);
            sessionType.Add("Running_Under_RDP", isRemoteSession);

            string sessionName = Environment.GetEnvironmentVariable("SESSIONNAME");

            if (sessionName != null)
            {
                // Only the prefix counts: "rdp-tcp#0" becomes "RDP", and "Console" becomes "CON".
                switch (sessionName.ToUpper().Substring(0, 3))
                {
                    case "ICA":
                        sessionType.Add("Running_Under_Citrix", true);
                        break;

                    case "RDP":
                        // An RDP session on a non-server OS adds no entry beyond
                        // Running_Under_RDP.
                        if (isOSServer)
                            sessionType.Add("Running_Under_Terminal_Server", true);
                        break;

                    case "CON":
                        sessionType.Add("Running_On_Physical_Machine", true);
                        break;

                    default:
                         sessionType.Add("Unable_To_Determine_Session_Type", true);
                        break;

                }
            }

            return Task.FromResult(sessionType);
        }


        private bool IsOSServer()
        {
            OperatingSystemAnalyticsDataProvider provider = 
                new OperatingSystemAnalyticsDataProvider(_windowsManagementAdapter);

            // Returns true when the reported name contains "server" in any letter case; .Result
            // blocks until the OS provider's task finishes.
            if (provider.GetData().Result["Name"].ToString().ToLower().Contains("server"))
    
            return true;
            else return false;
        }
    }
}
