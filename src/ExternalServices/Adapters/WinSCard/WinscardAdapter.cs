/*
 * Wraps HSWinSCard reader enumeration behind IWinscardAdapter, turning each reader attribute entry
 * it returns into a CardReader model. Failures and exceptions are logged rather than thrown, so
 * callers get a list on success and null otherwise.
 */
using ExternalServices.Model.Device;
using HSWinSCard;
using NLog;
using System;
using System.Collections.Generic;

namespace ExternalServices.Adapters.WinSCard
{
    public class WinscardAdapter : IWinscardAdapter
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public WinscardAdapter() { }

        /// <summary>
        /// Callers must check for null: only the success code yields a list, and no readers, other
        /// error codes and exceptions all end at the final return null.
        /// </summary>
        public List<CardReader> GetCardReaders()
        {
            List<CardReader> cardReaders = new List<CardReader>();
            Dictionary<string, SCardReaderAttribs> readers = null;
            SCardFunctionReturnCodes rv = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            try
            {
                // Get a list of supported smart card readers which also have a card in them.
                rv = HSWinSCard.WinSCard.GetListOfSupportedSmartCardReaders(ref readers, true);
                if (rv == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    // Keys are discarded; each CardReader is built from the attribute value alone.
                    foreach (KeyValuePair<string, SCardReaderAttribs> kvp in readers)
                    {
                        cardReaders.Add(new CardReader(kvp.Value));
                    }
                    return cardReaders;
                }
                else if (rv == SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE)
                {
                    Logger.Info("No supported card readers containing cards available");
                }
                else
                {
                    Logger.Info(string.Format("WinSCard.GetListOfSupportedSmartCardReaders failed.  Error is: {0}", rv));
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, without the stack trace.
                Logger.Error("Exception Occurred - " + ex.Message);
            }
            return null;
        }

    }
}
