using System;
using ExternalServices.Model.Responses;

namespace ExternalServices.Model.Exceptions
{
    /// <summary>Ends a CMS process with the status to report to the caller.</summary>
    public class CmsProcessException : Exception
    {
        /// <summary>
        /// A null status is accepted: the base message is then null and CmsProcessStatus stays
        /// null.
        /// </summary>
        public CmsProcessException(CmsProcessStatus cmsProcessStatus)
            : base(cmsProcessStatus?.Message)
        {
            CmsProcessStatus = cmsProcessStatus;
        }

        public CmsProcessStatus CmsProcessStatus { get; }
    }
}
