/*
 * Carries the inputs of one CMS card operation: who asks, for which subject and card, PINs,
 * session data, the life cycle id that selects the operation, and printing details. ToString hands
 * off to the ConvertToString extension from CrossCutter.
 */
using CrossCutter;

namespace ExternalServices.Model.Requests
{
    public class CmsOperationRequest
    {
        public string UserUuid { get; set; }
        public string RaRoleDn { get; set; }
        public string SubjectUuid { get; set; }
        public string SubjectCardSerialNo { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string UserPin { get; set; }
        public string NewUserPin { get; set; }
        public string SsoTicket { get; set; }
        public string SessionId { get; set; }
        public string CodeBase { get; set; }
        public string IamRequestNum { get; set; }
        /// <summary>
        /// Compared against the LifeCycleIds strings, for example "1000" for issue.
        /// </summary>
        public string LifeCycleId { get; set; }
        /// <summary>
        /// This is an int while the other ids are strings, so its invalid case is reported with
        /// INVALID_ISSUANCE_TYPE rather than parsed here.
        /// </summary>
        public int IssuanceType { get; set; }

        public string CardLayout { get; set; }
        public string ImageString { get; set; }
        public string PreferredName { get; set; }

        public string RetryFlag { get; set; }

        public override string ToString()
        {
            return this.ConvertToString();
        }
    }
}
