/*
 * Wraps a reader's SCardReaderAttribs, which are set only in the constructor; Name reads from them
 * on each access.
 */
using HSWinSCard;

namespace ExternalServices.Model.Device
{
    public class CardReader
    {
        public string Name { get { return Attributes.CardReaderName; } }

        public SCardReaderAttribs Attributes { get; private set; }

        public CardReader(SCardReaderAttribs attributes)
        {
            Attributes = attributes;
        }
    }
}
