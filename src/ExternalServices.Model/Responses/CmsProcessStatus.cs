/*
 * Reports one stage of a CMS process with its status and message, and optionally the card serial
 * number. The three-argument constructor leaves SubjectCardSerialNo null. The parameterless one
 * leaves every property at its default, for initializers or deserializers.
 */
using ExternalServices.Model.Types;

namespace ExternalServices.Model.Responses
{
    public class CmsProcessStatus
    {
        public string Stage { get; set; }
        public StatusType Status { get; set; }
        public string Message { get; set; }

        public string SubjectCardSerialNo { get; set; }

        public CmsProcessStatus()
        {
        }

        public CmsProcessStatus(string stage, StatusType status, string message)
        {
            Stage = stage;
            Status = status;
            Message = message;
        }

        public CmsProcessStatus(string stage, StatusType status, string message, string serialNumber)
        {
            Stage = stage;
            Status = status;
            Message = message;
            SubjectCardSerialNo = serialNumber;
        }
    }
}
