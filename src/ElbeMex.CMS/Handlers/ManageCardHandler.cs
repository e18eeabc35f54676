/*
 * Looks up the subject smartcard for a manage request and returns its serial number and UUID as
 * one string. HandleRequest runs back-end CMS setup with BackEndOpType.Normal, request validation,
 * card info retrieval without the certificate, card validation, and then the detail lookup, in
 * that order. An exception from any stage ends the request before a response is built.
 */
using ExternalServices;
using ExternalServices.CardServices;
using ExternalServices.CMS;
using ExternalServices.Model.CmsData;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Exceptions;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ExternalServices.Utility;
using Microsoft.AspNet.SignalR;
using ElbeMex.CMS.RequestValidation;
using ElbeMex.CMS.ServiceProvider;
using ElbeMex.CMS.ServiceProviderValidation;
using NLog;

namespace ElbeMex.CMS.Handlers
{
    public class ManageCardHandler : BaseCmsProcessHandler
    {
        /// <summary>
        /// Assigned only in GetSubjectCardDetails, from the injected service provider.
        /// </summary>
        private CardService _subjectCardService;

        public ManageCardHandler(
            IBaseRequestValidator manageCardRequestValidator,
            IBaseServiceProvider raAndUnknownSubjectServiceProvider,
            IBaseServiceProviderValidator manageCardServiceProviderValidator,
            ICardServiceProviderFactory cardServiceProviderFactory,
            ICmsService cmsService,
            IPlatformService platformService)
        {
            _requestValidator = manageCardRequestValidator;
            _serviceProvider = raAndUnknownSubjectServiceProvider;
            _serviceProviderValidator = manageCardServiceProviderValidator;
            _cardServiceProviderFactory = cardServiceProviderFactory;
            _cmsService = cmsService;
            _platformService = platformService;
        }

        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            SetupBackEndCmsData(BackEndOpType.Normal);

            ValidateRequest();

            // false is passed here, unlike GetSubjectSmartcardDetailsHandler, which passes true
            // for the same kind of result.
            bool getCert = false;
            GetCardInfo(getCert);
            ValidateCards();

            string subjectCardDetails = GetSubjectCardDetails();

            CmsProcessStatus cmsProcessStatus =
               new CmsProcessStatus(ConstantStrings.PROCESS_DONE,
                               StatusType.SUCCESS,
                               subjectCardDetails);

            return ResponseBuilder.GetResponse(true, cmsProcessStatus);
        }

        private string GetSubjectCardDetails()
        {
            Logger.Info("ManageSmartcard - GetSubjectCardDetails starting");

            _subjectCardService = _serviceProvider.GetSubjectCardService();

            // The UUID is read from Card.CardDetails, not from Card as in
            // GetSubjectSmartcardDetailsHandler. Serial "1234" with UUID "ab" yields "1234-ab".
            return (_subjectCardService.Card.SerialNumber + "-" + _subjectCardService.Card.CardDetails.Uuid);
        }
    }
}
