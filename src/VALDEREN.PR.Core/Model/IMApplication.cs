using System;
using System.Collections.Generic;

namespace VALDEREN.PR.Core.Model
{
    /// <summary>
    /// One trusted application (CMS, TicketAPI, SIGNING, INTERNETIA) and the origins it is served from.
    /// </summary>
    public class IMApplication
    {
        public string ID { get; set; }

        public DateTime ModifiedDate { get; set; }

        /// <summary>
        /// No initializer, so Domains stays null unless set; each entry carries its own IsActive
        /// flag.
        /// </summary>
        public List<DomainDetail> Domains { get; set; }
    }

    public class DomainDetail
    {
        public string URL { get; set; }

        public bool IsActive { get; set; }
    }
}
