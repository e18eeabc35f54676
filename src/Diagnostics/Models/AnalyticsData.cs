/*
 * Plain data classes that describe one machine's diagnostic snapshot: AnalyticsData holds one
 * object per category, and each nested class holds that category's facts as simple settable
 * properties. Several property names match the dictionary keys the providers emit, such as
 * Running_Under_RDP and Running_On_Physical_Machine, so a category's dictionary lines up with the
 * class of the same name. The classes hold no logic, so any property left unset stays null or
 * false.
 */
namespace Diagnostics.Models
{
    public class AnalyticsData
    {
        public CardDetails CardDetails { get; set; }
        public OperatingSystem OperatingSystem { get; set; }
        /// <summary>
        /// InstalledSoftware is reused for several separately named products, each carrying an
        /// installed flag and a version string.
        /// </summary>
        public InstalledSoftware NHS_Credential_Management { get; set; }
        public InstalledSoftware VMware_Horizon_Client { get; set; }
        public Printers Printers { get; set; }
        public Middleware Middleware { get; set; }
        public InstalledSoftware Entrust_Card_Service { get; set; }
        public Browser Browser { get; set; }
        /// <summary>
        /// The session provider adds only the keys that apply to the current session, so on a given
        /// machine most of these stay unset.
        /// </summary>
        public Session_Type Session_Type { get; set; }
        public JavaDetails JavaDetails { get; set; }
    }

    public class CardDetails
    {
        public string CardType { get; set; }
        public string CardReader { get; set; }
    }

    public class Network
    {
        public string Mac_Address { get; set; }
    }

    public class Session_Type
    {
        public string Running_Under_RDP { get; set; }
        public string Running_Under_Citrix { get; set; }
        public string Running_Under_Terminal_Server { get; set; }
        public string Running_On_Physical_Machine { get; set; }
        public string Unable_To_Determine_Session_Type { get; set; }
    }

    public class JavaDetails
    {
        public string JRE_Version { get; set; }
    }

    public class Middleware
    {
        public InstalledSoftware Gemalto { get; set; }
        /// <summary>
        /// The two middleware entries differ in shape: the first carries an installed flag and a
        /// version, the second three separate installed flags with no version.
        /// </summary>
        public MiddlewareObject Oberthur { get; set; }
    }

    public class MiddlewareObject
    {
        public InstalledOTMiddleware SR1 { get; set; }
        public InstalledOTMiddleware SR5 { get; set; }
        public InstalledOTMiddleware SR8 { get; set; }
    }

    /// <summary>
    /// These two names are the same keys that PrinterAnalyticsDataProvider starts at false.
    /// </summary>
    public class Printers
    {
        public bool Is_Magicard_Printer_Installed { get; set; }
        public bool Is_Datacard_Printer_Installed { get; set; }
    }

    public class InstalledSoftware
    {
        public bool Is_Installed { get; set; }
        public string Version { get; set; }
    }
    /// <summary>
    /// Unlike InstalledSoftware, this records only presence, without a version.
    /// </summary>
    public class InstalledOTMiddleware
    {
        public bool Is_Installed { get; set; }
    }

    public class OperatingSystem
    {
        public string Name { get; set; }
        public string Architecture { get; set; }
        public string Build { get; set; }
        public string Version { get; set; }
    }

    public class Browser
    {
        public bool Is_Chrome_Installed { get; set; }
        public string Chrome_Version { get; set; }
        public bool Is_Firefox_Installed { get; set; }
        public string Firefox_Version { get; set; }
        public bool Is_Internet_Explorer_Installed { get; set; }
        public string Internet_Explorer_Version { get; set; }
        public bool Is_Microsoft_Edge_Installed { get; set; }
        public string Microsoft_Edge_Version { get; set; }
        public bool Is_Opera_Installed { get; set; }
        public string Opera_Version { get; set; }
    }
}
