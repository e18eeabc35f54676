namespace ExternalServices.Model.Types
{
    /// <summary>
    /// Revocation reason.
    /// </summary>
    public enum RevocationReason
    {
        /// <summary>
        /// Admin PIN blocked
        /// </summary>
        ADMINPIN = 0,
        /// <summary>
        /// User PIN blocked
        /// </summary>
        USERPIN = 1,
        /// <summary>
        /// Delete all containers without generating a CSR
        /// </summary>
        DELETEALL = 2
    }
}
