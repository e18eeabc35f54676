using VALDEREN.PR.Exceptions;

namespace VALDEREN.PR.Core.Model
{
    /// <summary>
    /// The answer of PRS/GetPortNumber: the port of the caller's hub host, or the fault that stopped its finding.
    /// </summary>
    public class Response
    {
        public int PortData { get; set; }

        /// <summary>
        /// PortData stays 0 unless set, so 0 alone does not prove success.
        /// </summary>
        public FaultException FaultException { get; set; }
    }
}
