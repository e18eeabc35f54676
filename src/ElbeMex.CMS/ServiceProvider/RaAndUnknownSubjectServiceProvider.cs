/*
 * Finds the RA card by the request's user UUID and infers the subject card as the other of exactly
 * two present cards, so the subject's UUID need not be known beforehand.
 */
using System;
using System.Collections.Generic;
using CentralData;
using ExternalServices.CardServices;
using NLog;

namespace ElbeMex.CMS.ServiceProvider
{
    public class RaAndUnknownSubjectServiceProvider : BaseServiceProvider
    {
        public override CardService GetRaCardService()
        {
            return GetCardServiceFor(CentralData.CentralData.Request.UserUuid);
        }

        public override CardService GetSubjectCardService()
        {
            CardService cardService = null;

            IList<CardService> cardServices = GetCardServices();

            // With fewer or more than two cards the subject is ambiguous, so null is returned.
            if (cardServices.Count != 2)
            {
                return null;
            }
            foreach (var cs in cardServices)
            {
                // The first card whose UUID differs from the user's becomes the subject; if both
                // cards match the user's UUID, null is returned.
                if (!string.Equals(cs.Card.Uuid, CentralData.CentralData.Request.UserUuid))
                {
                    cardService = cs;
                    break;
                }
            }

            return cardService;
        }
    }
}
