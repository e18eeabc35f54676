/*
 * Gives access to the card services read from attached cards, either by UUID or by role as RA or
 * subject card.
 */
using System.Collections.Generic;
using ExternalServices;
using ExternalServices.CardServices;

namespace ElbeMex.CMS.ServiceProvider
{
    public interface IBaseServiceProvider
    {
        CardServiceProvider CardServiceProvider { get; set; }
        IList<CardService> GetCardServices();
        CardService GetCardServiceFor(string uuid);
        CardService GetRaCardService();

        CardService GetSubjectCardService();
    }
}
