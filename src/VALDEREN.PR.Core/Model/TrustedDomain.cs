using System.Collections.Generic;

namespace VALDEREN.PR.Core.Model
{
    /// <summary>
    /// The answer of PRS/ActiveDomainList: the trusted web applications and whether every origin is allowed.
    /// </summary>
    public class TrustedDomain
    {
        /// <summary>
        /// Null unless set; no empty list is created by default.
        /// </summary>
        public List<IMApplication> IMApplications { get; set; }

        public bool IsAllowOrigin { get; set; }
    }
}
