using NLog;
using HSSmartCardAPI;
using HSUtils;
using HSWinSCard;

namespace ExternalServices.Adapters
{
    /// <summary>   A smart card adapter factory. </summary>
    public class SmartCardAdapterFactory : ISmartCardAdapterFactory
    {
        /// <summary>   The logger. </summary>
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        protected ISmartCard _agnosticSmartCard;


        /// <summary>   Creates a new smart card adapter. </summary>
        ///
        /// <param name="cardReaderAttributes"> The card reader attributes. </param>
        ///
        /// <returns>   The new smart card adapter. </returns>
        public ISmartCardAdapter CreateSmartCardAdapter(SCardReaderAttribs cardReaderAttributes)
        {
            CommonReturnCode returnCode;
            AgnosticSmartCard agnosticSmartCard;
            (returnCode, agnosticSmartCard) = CreateAndInitializeSmartCard(cardReaderAttributes);

            // Any return code other than SUCCESS yields null instead of an adapter, so callers
            // must check for null before using the result.
            if (returnCode != CommonReturnCode.SUCCESS)
            {
                Logger.Info(string.Format("Failed to initialize Agnostic Smart Card instance.  Return code is: {0}", returnCode));
                return null;
            }

            // CardInfo is read only after initialization has succeeded.
            Logger.Info(string.Format("Valid card exists in this reader.  Card series is: {0}", agnosticSmartCard.CardInfo.CardSeries));

            return new SmartCardAdapter(agnosticSmartCard);
        }


        /// <summary>   Creates and initializes the card. </summary>
        ///
        /// <param name="cardReaderAttributes"> The card reader attributes. </param>
        ///
        /// <returns>   A Tuple&lt;CommonReturnCode,Agnostic Smart Card> </returns>
        protected (CommonReturnCode, AgnosticSmartCard) CreateAndInitializeSmartCard(SCardReaderAttribs cardReaderAttributes)
        {
            AgnosticSmartCard agnosticSmartCard = new AgnosticSmartCard(cardReaderAttributes);
            // The card object comes back with the code even when Initialize fails, so the caller
            // decides from the code whether to use it.
            return (agnosticSmartCard.Initialize(), agnosticSmartCard);
        }
    }
}
