using ExternalServices.Model.Types;
using HSWinSCard;

namespace ExternalServices.Adapters
{
    /// <summary>
    /// Adapter methods take no reader argument, so the reader an adapter works with is fixed here
    /// at creation.
    /// </summary>
    public interface ISmartCardAdapterFactory
    {
        /// <summary>
        /// Creates the correct Smart Card Adapter based on the reader attributes
        /// </summary>
        /// <returns>ISmartCardAdapter object</returns>
        ISmartCardAdapter CreateSmartCardAdapter(SCardReaderAttribs cardReaderAttributes);
    }
}
