/*
 * Models one smart card with its identity, type, applets, details, PIN values, status and profile
 * ids. CertificateTypes is a single static list, shared by every Card, that holds CCCA and AUTHCA.
 * Adding to it changes it for all cards.
 */
using ExternalServices.Model.CmsData;
using ExternalServices.Model.Constants;
using System.Collections.Generic;

namespace ExternalServices.Model.Device
{
    public class Card
    {
        public string Uuid { get; set; }
        public string SerialNumber { get; set; }
        public byte[] AuthCertBytes { get; set; }
        public Types.CardType Type { get; set; }
        public string ATR { get; set; }
        public List<Types.AppletType> Applets { get; set; }
        public List<Types.AppletType> AppletsToSelfRenew { get; set; }
        public CardDetails CardDetails { get; set; }
        public string SoPin { get; set; }
        public string OldSoPin { get; set; }
        public int StatusId { get; set; }
        public int CardProfileId { get; set; }
        public string Context { get; set; }

        /// <summary>
        /// These are public fields, unlike the rest of the class; CardHardwareDetails holds the
        /// same three values as properties.
        /// </summary>
        public string factory_so_pin;
        public string factory_user_pin;
        public string cardType;

        public static readonly List<Types.CertificateType> CertificateTypes = new List<Types.CertificateType>
            { Types.CertificateType.CCCA, Types.CertificateType.AUTHCA };
    }
}
