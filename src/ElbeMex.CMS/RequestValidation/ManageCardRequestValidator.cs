/*
 * Validates a card-management request in the static CentralData.CentralData.Request. It requires
 * the user, ticket, session and code-base strings. It also requires that SubjectUuid, RaRoleDn and
 * IamRequestNum be absent, so a manage request carries no subject or role of its own. The checks
 * run in order, and the first failure logs its reason and returns the generic ERR5022 message.
 */
using NLog;
using ExternalServices.Model.Constants;

using ExternalServices.Model.Requests;
using CentralData;
using Microsoft.AspNet.SignalR;
using ExternalServices.Model.Responses;


namespace ElbeMex.CMS.RequestValidation
{
    public class ManageCardRequestValidator : BaseRequestValidator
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

            // Validate SubjectUuid
            if (CentralData.CentralData.Request.SubjectUuid != null)
            {
                // The test above is for null, not ValidateString: an empty string is non-null, so
                // it is rejected just like a filled-in subject.
                Logger.Info($"Request validation failed.  " + InternalErrors.INVALID_SUBJECT_UUID);
                return FailedValidationResult(ConstantStrings.ERR5022_MESSAGE);
            }

            if (!ValidateString(CentralData.CentralData.Request.SsoTicket, 128))
            {
                Logger.Info($"Request validation failed.  " + InternalErrors.INVALID_SSOTICKET);
                return FailedValidationResult(ConstantStrings.ERR5022_MESSAGE);
            }

            if (!ValidateString(CentralData.CentralData.Request.SessionId, 128))
            {
                Logger.Info($"Request validation failed.  " + InternalErrors.INVALID_SESSIONID);
                return FailedValidationResult(ConstantStrings.ERR5022_MESSAGE);
            }

            if (!ValidateString(CentralData.CentralData.Request.CodeBase, 128))
            {
                Logger.Info($"Request validation failed.  " + InternalErrors.INVALID_CODEBASE);
                return FailedValidationResult(ConstantStrings.ERR5022_MESSAGE);
            }

            // RaRoleDn follows the same rule as SubjectUuid: any non-null value, even an empty
            // string, fails.
            if (CentralData.CentralData.Request.RaRoleDn != null) 
            {
                Logger.Info($"Request validation failed.  " + InternalErrors.INVALID_RAROLEDN);
                return FailedValidationResult(ConstantStrings.ERR5022_MESSAGE);
            }

            // Only the manage life-cycle identifier passes.
            if (CentralData.CentralData.Request.LifeCycleId != LifeCycleIds.MANAGE)
            {
                Logger.Info($"Request validation failed.  " + InternalErrors.INVALID_LIFE_CYCLE_ID);
                return FailedValidationResult(ConstantStrings.ERR5022_MESSAGE);
            }   

            // Any non-null request number fails the manage request.
            if (CentralData.CentralData.Request.IamRequestNum != null)
            {
                Logger.Info($"Request validation failed.  " + InternalErrors.INVALID_REQUEST_NUM);
                return FailedValidationResult(ConstantStrings.ERR5022_MESSAGE);
            }

            // Returned only after every required field was present and every forbidden field was
            // null.
            return new Response()
                {
                    IsSuccess = true
                };

        }

        /// <summary>
        /// Builds the failed Response with the given message.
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
