/*
 * Builds a CardServiceProvider by scanning every card reader the winscard adapter reports and
 * keeping only the cards that pass a chain of checks. For each reader it creates a smart card
 * adapter from the reader attributes and copies the hardware details into a new Card. It then
 * wraps card and adapter in a CardService, which is used to read the serial number, the PIV
 * context and, when asked, the certificate Uuid. A card that fails any step is logged and skipped
 * rather than failing the whole scan, so the returned provider may hold no cards but is itself
 * never null.
 */
using ExternalServices.Adapters;
using ExternalServices.Adapters.WinSCard;
using ExternalServices.CardServices;
using ExternalServices.Model;
using ExternalServices.Model.Certificates;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Device;
using ExternalServices.Model.Responses;
using ExternalServices.Utility;
using NLog;
using System.Collections.Generic;

namespace ExternalServices
{
    public class CardServiceProviderFactory : ICardServiceProviderFactory
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IWinscardAdapter _winscardAdapter;
        private readonly ISmartCardAdapterFactory _smartCardAdapterFactory;

        public CardServiceProviderFactory(IWinscardAdapter winscardAdapter, ISmartCardAdapterFactory smartCardAdapterFactory)
        {
            _winscardAdapter = winscardAdapter;
            _smartCardAdapterFactory = smartCardAdapterFactory;
        }

        /// <summary>
        /// checkUuid decides whether GetCertificate runs. When it is false, each kept card gets an
        /// empty Uuid and AuthCertBytes is left unset.
        /// </summary>
        public CardServiceProvider CreateCardServiceProvider(bool checkUuid)
        {
            List<CardService> cardServices = new List<CardService>();

            List<CardReader> cardReaders = _winscardAdapter.GetCardReaders();

            // A null reader list is treated as empty, which gives a provider with no cards.
            foreach (CardReader cardReader in cardReaders ?? new List<CardReader>())
            {
                Logger.Info($"Looking for card in reader: {cardReader.Name}");

                // A null adapter, null hardware details or an Unknown card type each skip the
                // reader, with no log line beyond the ones already written.
                ISmartCardAdapter smartCardAdapter = _smartCardAdapterFactory.CreateSmartCardAdapter(cardReader.Attributes);

                if (smartCardAdapter != null)
                {
                    Card card = new Card();

                    var cardHardwareDetails = smartCardAdapter.GetCardHardwareDetails();

                    if (cardHardwareDetails!= null)
                    {
                        card.ATR = cardHardwareDetails.ATR;
                        card.Type = cardHardwareDetails.Type;
                        card.cardType = cardHardwareDetails.CardType;
                        card.factory_user_pin = cardHardwareDetails.Factory_user_pin;
                        card.Applets = cardHardwareDetails.Applets;

                        Logger.Info($"Card type is: {card.Type}");

                        if (card.Type != Model.Types.CardType.Unknown)
                        {
                            CardService cardService = new CardService(card, smartCardAdapter);

                            // The serial number is required for every card type. A failed or null
                            // response drops the card before any PIV or certificate call is made.
                            var serialNumber = cardService.GetSerialNumber();
                            if (serialNumber?.IsSuccess ?? false)
                            {
                                cardService.Card.SerialNumber = serialNumber.Data;
                            }
                            else
                            {
                                Logger.Info("Failed to find serial number for this card so can not do anything with it.");
                                continue;
                            }

                            // Only PIV cards need the context. Its raw bytes are stored as Base64,
                            // so bytes 01 02 03 become "AQID". If the context can't be read, the
                            // card is dropped.
                            if (card.Type == Model.Types.CardType.PIV)
                            {
                                DataResponse<byte[]> contextResponse = cardService.GetPivCardContext();

                                if (contextResponse?.IsSuccess ?? false)
                                {
                                    cardService.Card.Context = System.Convert.ToBase64String(contextResponse.Data);
                                }
                                else
                                {
                                    Logger.Info("Failed to get context for this PIV card so can not do anything with it.");
                                    continue;
                                }
                            }

                            // GetCertificate also reports success for blank cards, with Uuid set
                            // to ConstantStrings.BLANK_CARD and no certificate bytes, so blank
                            // cards are kept. Only a failed blank check or a DN the Uuid can't be
                            // taken from drops the card here.
                            if (checkUuid)
                            {
                                var certificateResponse = GetCertificate(cardService);

                                if (certificateResponse?.IsSuccess ?? false)
                                {
                                    cardService.Card.Uuid = certificateResponse.Data.Uuid;
                                    Logger.Info("Uuid put into card object.");

                                    cardService.Card.AuthCertBytes = certificateResponse.Data.CertificateBytes;
                                    Logger.Info("Cert put into card object.");
                                }
                                else
                                {
                                    Logger.Info("Card invalid - failed to get Uuid");
                                    continue;
                                }
                            }
                            else
                            {
                                cardService.Card.Uuid = string.Empty;
                            }

                            // Reached only after every check for this card has passed. The order
                            // of cards follows the reader list.
                            cardServices.Add(cardService);
                        }
                    }
                }
            }

            return new CardServiceProvider(cardServices);
        }

        /// <summary>
        /// Works out the card identity in two stages: first whether the card is blank, then the
        /// Uuid taken from the auth certificate's distinguished name. The response starts as a
        /// success with an empty AuthCertData and is marked failed only in the two places noted
        /// below.
        /// </summary>
        private DataResponse<AuthCertData> GetCertificate(CardService cardService)
        {
            string certUuid = string.Empty;

            DataResponse<AuthCertData> certificateResponse = new DataResponse<AuthCertData>()
            {
                IsSuccess = true,
                Data = new AuthCertData()
            };

            var isCardBlankResponse = cardService.IsCardBlank();

            // A failed or null blank check is a hard failure. A confirmed blank card returns at
            // once with BLANK_CARD and skips reading the certificate.
            if (isCardBlankResponse?.IsSuccess ?? false)
            {
                if (isCardBlankResponse.Data)
                {
                    Logger.Info("Blank card");
                    certificateResponse.Data.Uuid = ConstantStrings.BLANK_CARD;
                    return certificateResponse;
                }
                else
                {
                    Logger.Info("Card is not blank.  Continue to check for the auth cert.");
                }
            }
            else
            {
                Logger.Info("Failed to determine whether this card is blank.");
                certificateResponse.IsSuccess = false;
                return certificateResponse;
            }

            // Only reached for cards reported as not blank.
            var getAuthCertResponse = cardService.GetAuthCertificate();

            if (getAuthCertResponse?.IsSuccess ?? false)
            {
                // The DN is read with null-conditional access, so a missing certificate Data or DN
                // reaches TryGetUuidFromCardCn as null. When that call returns false, the response
                // becomes a failure and the caller drops the card.
                if (CertificateUtility.TryGetUuidFromCardCn(getAuthCertResponse?.Data?.Dn, out certUuid))
                {
                    Logger.Info($"Card has certificates on it.  Uuid is: {certUuid}");
                    certificateResponse.Data.Uuid = certUuid;
                    Logger.Info("Putting certificate into response.");
                    certificateResponse.Data.CertificateBytes = getAuthCertResponse.Data.CertificateBytes;
                    Logger.Info($"certificate successfully put into response.");
                }
                else
                {
                    Logger.Info("Card invalid - failed to get Uuid from Cn");
                    certificateResponse.IsSuccess = false;
                }
            }
            else
            {
                // A failed certificate read, unlike a failed blank check, still counts as success.
                // The card is reported with BLANK_CARD and CertificateBytes stays unset.
                Logger.Info("Can't find an auth cert.  Continue assuming it's a blank card.");
                certificateResponse.Data.Uuid = ConstantStrings.BLANK_CARD;
            }

            return certificateResponse;
        }
    }
}
