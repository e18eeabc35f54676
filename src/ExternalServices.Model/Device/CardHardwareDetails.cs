/*
 * Groups a card's hardware-level data as settable properties: applets, type enum, ATR, factory
 * PINs and a card type string.
 */
using System.Collections.Generic;

namespace ExternalServices.Model.Device
{
    public class CardHardwareDetails
    {
        public List<Types.AppletType> Applets { get; set; }

        public Types.CardType Type { get; set; }
        public string ATR { get; set; }
        public string Factory_so_pin { get; set; }
        public string Factory_user_pin { get; set; }
        public string CardType { get; set; }
    }
}
