/*
 * Resolves card services for a process: subclasses decide which present card plays the RA role and
 * which plays the subject role. Listing cards and looking one up by UUID are delegated to
 * CardServiceProvider, which must be set before any call.
 */
using System.Collections.Generic;
using ExternalServices;
using ExternalServices.CardServices;

namespace ElbeMex.CMS.ServiceProvider
{
    public abstract class BaseServiceProvider : IBaseServiceProvider
    {
        public CardServiceProvider CardServiceProvider { get; set; }

        public abstract CardService GetRaCardService();

        public abstract CardService GetSubjectCardService();

        public IList<CardService> GetCardServices()
        {
            return CardServiceProvider.GetCardServices();
        }

        public CardService GetCardServiceFor(string uuid)
        {
            return CardServiceProvider.GetCardServiceFor(uuid);
        }
    }
}
