namespace ElbeMex.CMS.ServiceProviderValidation
{
    /// <summary>
    ///     Print status values of a smartcard device record beyond Constants.PRINTED_STATUS (1):
    ///     a card printed for an issuance that then failed and was cancelled locally.
    /// </summary>
    public enum SmartcardPrintStatus
    {
        /// <summary>
        /// Numeric value follows PRINTED_STATUS (1); the two values must stay distinct.
        /// </summary>
        FailLocalCancel = 2
    }
}
