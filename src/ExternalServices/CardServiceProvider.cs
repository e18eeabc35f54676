/*
 * Holds the card services found by a scan and looks one up by card Uuid. The list passed in is
 * stored as given, so the provider, its creator and any caller of GetCardServices share that one
 * list.
 */
using System.Collections.Generic;
using ExternalServices.CardServices;

namespace ExternalServices
{
    public class CardServiceProvider
    {
        private readonly List<CardService> _cardServices;

        public CardServiceProvider(CardService cardService) : this(new List<CardService>{cardService})
        {
        }

        public CardServiceProvider(List<CardService> cardServices)
        {
            _cardServices = cardServices;
        }

        public List<CardService> GetCardServices()
        {
            return _cardServices;
        }

        /// <summary>
        /// Scans in list order and returns the first service whose Card.Uuid equals uuid by an
        /// ordinal, case-sensitive match, or null when none matches. When the factory skipped Uuid
        /// checks every Uuid is empty, so passing an empty string returns the first card.
        /// </summary>
        public CardService GetCardServiceFor(string uuid)
        {
            CardService cardService = null;
            foreach (CardService cs in GetCardServices())
            {
                if (string.Equals(cs.Card.Uuid,uuid))
                {
                    cardService = cs;
                    break;
                }
            }

            return cardService;
        }
    }
}
