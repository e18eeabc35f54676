/*
 * Has the same shape as CmsProcessStatus plus a Certificate string, but it is not derived from it,
 * so code that handles one cannot take the other. The three-argument constructor leaves
 * SubjectCardSerialNo and Certificate null. The five-argument one sets both, with the serial
 * number before the certificate.
 */
using ExternalServices.Model.Types;

namespace ExternalServices.Model.Responses
{
    public class SelfServiceCmsProcessStatus
    {
        public string Stage { get; set; }
        public StatusType Status { get; set; }
        public string Message { get; set; }

        public string SubjectCardSerialNo { get; set; }
        public string Certificate { get; set; }

        public SelfServiceCmsProcessStatus()
        {
        }

        public SelfServiceCmsProcessStatus(string stage, StatusType status, string message)
        {
            Stage = stage;
            Status = status;
            Message = message;
        }

        public SelfServiceCmsProcessStatus(string stage, StatusType status, string message, string serialNumber, string certificate)
        {
            Stage = stage;
            Status = status;
            Message = message;
            SubjectCardSerialNo = serialNumber;
            Certificate = certificate;
        }
    }
}
