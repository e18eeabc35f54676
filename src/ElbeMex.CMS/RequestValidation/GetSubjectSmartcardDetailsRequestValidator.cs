/*
 * Validates a smartcard-details lookup by requiring only that the shared request's UserUuid be
 * present and at most 128 characters; no other field of CentralData.CentralData.Request is
 * examined. A failure logs the specific reason and returns the generic ERR5022 message; otherwise
 * the result is a successful Response.
 */
using NLog;
using ExternalServices.Model.Constants;

using ExternalServices.Model.Requests;
using CentralData;
using Microsoft.AspNet.SignalR;
using ExternalServices.Model.Responses;


namespace ElbeMex.CMS.RequestValidation
{
    public class GetSubjectSmartcardDetailsRequestValidator : BaseRequestValidator
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        public override Response Validate()
        {
            // Validate UserUuid

            if (!ValidateString(CentralData.CentralData.Request.UserUuid, 128))
            {
                Logger.Info($"Request validation failed.  " + InternalErrors.INVALID_USER_UUID);
                return FailedValidationResult(ConstantStrings.ERR5022_MESSAGE);
            }


            return new Response()
                {
                    IsSuccess = true
                };

        }

        /// <summary>
        /// Wraps the message in a failed Response.
        /// </summary>
        private Response FailedValidationResult(string errorMessage)
        {
            return new Response()
                {
                    IsSuccess = false,
                    ErrorMessage = errorMessage
                };

        }

    }


}
