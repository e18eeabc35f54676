/*
 * Defines the CMS client: session properties that go with each call, a SendData that sends a
 * request under a service name and returns the reply as a string, and a typed certificate lookup.
 */
using ExternalServices.Model.CmsData;

namespace ExternalServices.CMS
{
    /// <summary>
    ///     Defines the CMS client
    /// </summary>
    public interface ICms
    { 
        string CodeBase { get; set; }

        string CmsUserId { get; set; }

        string SsoTicket { get; set; }

        string SessionId { get; set; }

        bool SelfServiceUnlock { get; set; }

        string CardSerialNumber { get; set; }

        string CertSerialNumber { get; set; }

        string SendData(CmsData request, string serviceName);

        CsrStatus RetrieveCertificate(CmsData request);
    }
}           // end namespace ExternalServices.CMS
