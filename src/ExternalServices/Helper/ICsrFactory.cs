/*
 * Builds a CsrWrapper, returned in a DataResponse, from the certificate and applet types, subject
 * UUID and names, user PIN, key size and a renewal flag.
 */
using ExternalServices.Model.Certificates;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;

namespace ExternalServices.Helper
{
    public interface ICsrFactory
    {
        DataResponse<CsrWrapper> CreateCsr(CertificateType certificateType, AppletType appletType, string subjectUuid,
            string firstName, string lastName, string userPin, uint keySize, bool renewal);
    }
}
