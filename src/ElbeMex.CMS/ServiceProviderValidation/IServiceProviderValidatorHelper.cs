/*
 * Provides the separate card checks that validators combine: the number of cards present, lookup
 * of card data in the database, whether both cards are RA cards, and the middleware version.
 */
using ExternalServices.Model.Responses;
using ElbeMex.CMS.ServiceProvider;

namespace ElbeMex.CMS.ServiceProviderValidation
{
    public interface IServiceProviderValidatorHelper
    {
        Response CheckOneCardPresent(BaseServiceProvider serviceProvider);
        Response CheckTwoCardsPresent(BaseServiceProvider serviceProvider);
        Response GetCardInfoFromDatabase(BaseServiceProvider serviceProvider);
        Response CheckIfBothAreRACards(BaseServiceProvider serviceProvider);
        Response CheckIsLatestOTMiddleware(BaseServiceProvider serviceProvider);
    }
}
