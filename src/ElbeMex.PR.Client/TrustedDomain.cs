using System.Collections.Generic;

namespace ElbeMex.PR.Client
{
    /// <summary>The PR service's PRS/ActiveDomainList answer.</summary>
    public class TrustedDomain
    {
        /// <summary>
        /// Json.NET leaves this null when the answer omits the field, so readers must allow for
        /// null.
        /// </summary>
        public List<IMApplication> IMApplications { get; set; }
        public bool IsAllowOrigin { get; set; }
    }

    /// <summary>One application's (CMS, TicketAPI, SIGNING, INTERNETIA) trusted origins.</summary>
    public class IMApplication
    {
        public string ID { get; set; }
        public List<DomainUrl> Domains { get; set; }
    }

    public class DomainUrl
    {
        public string URL { get; set; }
        public bool IsActive { get; set; }
    }
}
