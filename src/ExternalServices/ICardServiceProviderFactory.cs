namespace ExternalServices
{
    /// <summary>
    /// Returns the concrete CardServiceProvider class, not an interface, so callers depend on that
    /// class.
    /// </summary>
    public interface ICardServiceProviderFactory
    {
        /// <summary>
        ///  Create a CardServiceProvider based on the checkUuid flag
        /// </summary>
        /// <param name="checkUuid">If true, the service provider will check the UUID of the card before any P+A operations</param>
        /// <returns>CardServiceProvider object</returns>
        CardServiceProvider CreateCardServiceProvider(bool checkUuid);
    }
}
