/*
 * Treats the single present card as the subject when its UUID is not known beforehand; there is
 * never an RA card. A card carrying the blank-card UUID or a null UUID is rejected, and the reason
 * is logged.
 */
using System.Collections.Generic;
using ExternalServices.CardServices;
using ExternalServices.Model.Constants;
using NLog;

namespace ElbeMex.CMS.ServiceProvider
{
    public class UnknownSubjectServiceProvider : BaseServiceProvider
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public override CardService GetRaCardService()
        {
            return null;
        }

        public override CardService GetSubjectCardService()
        {
            CardService cardService = null;

            IList<CardService> cardServices = GetCardServices();

            // Zero cards or several cards leave no single subject, so null is returned without
            // logging.
            if (cardServices.Count != 1)
            {
                return null;
            }

            var cs = cardServices[0];

            // The blank-card test runs before the null test; either one ends the lookup with null.
            if (cs.Card.Uuid == ConstantStrings.BLANK_CARD)
            {
                Logger.Info("This is a blank card so can't proceed with self service unlock.");
                return null;
            }

            if (cs.Card.Uuid == null)
            {
                Logger.Info("uuid is read as null, so can't proceed with self service unlock.");
                return null;
            }
            
            cardService = cs;

            return cardService;
        }
    }
}
