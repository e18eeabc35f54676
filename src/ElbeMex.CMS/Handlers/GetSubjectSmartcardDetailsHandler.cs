/*
 * Returns the subject smartcard's serial number and UUID as one string. HandleRequest runs the
 * base handler's stages in a fixed order: back-end CMS setup with BackEndOpType.Normal, request
 * validation, card info retrieval with the certificate flag set, card validation, and only then
 * the detail lookup. Any stage that throws ends the request before a response is built.
 */
using ExternalServices;
using ExternalServices.CardServices;
using ExternalServices.Model.Constants;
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
    public class GetSubjectSmartcardDetailsHandler : BaseCmsProcessHandler
    {        
        /// <summary>
        /// Assigned only in GetSubjectCardDetails; it holds the subject card service returned by
        /// the injected service provider.
        /// </summary>
        private CardService _subjectCardService;

        public GetSubjectSmartcardDetailsHandler(
            IBaseRequestValidator getSubjectSmartcardDetailsRequestValidator,
            IBaseServiceProvider raAndUnknownSubjectServiceProvider,
            IBaseServiceProviderValidator getSubjectSmartcardDetailsServiceProviderValidator,
            IPlatformService platformService,
            ICardServiceProviderFactory cardServiceProviderFactory)
        {            
            _requestValidator = getSubjectSmartcardDetailsRequestValidator;
            _serviceProvider = raAndUnknownSubjectServiceProvider;
            _serviceProviderValidator = getSubjectSmartcardDetailsServiceProviderValidator;
            _platformService = platformService;
            _cardServiceProviderFactory = cardServiceProviderFactory;
        }

        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            SetupBackEndCmsData(BackEndOpType.Normal);

            ValidateRequest();

            bool getCert = true;
            // Passes true here, while ManageCardHandler, which builds the same kind of result,
            // passes false.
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
            Logger.Info("GetSubjectCardDetails starting");
            
            _subjectCardService = _serviceProvider.GetSubjectCardService();            
            
            // The serial number and UUID are joined by a hyphen, so serial "1234" and UUID "ab"
            // give "1234-ab". The UUID is read straight from Card here, not from Card.CardDetails.
            return (_subjectCardService.Card.SerialNumber + "-" + _subjectCardService.Card.Uuid);
        }
    }
}
