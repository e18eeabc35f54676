/*
 * Validates an issue request in the static CentralData.CentralData.Request. It checks identity,
 * session, the issue life-cycle identifier and the cardholder's first and last names in a fixed
 * order, stopping at the first failure. Each rejection logs its specific InternalErrors reason and
 * returns only the generic ERR5022 message. Unlike IssueAndPrintRequestValidator, it asks for no
 * card layout, preferred name or image. A bad PIN is not a failure: the request is rewritten with
 * a random PIN and the locked issuance type, so the request must be read again after Validate
 * succeeds.
 */
using NLog;
using ExternalServices.Model.Constants;

using ExternalServices.Model.Requests;
using CentralData;
using Microsoft.AspNet.SignalR;
using ExternalServices.Model.Responses;


namespace ElbeMex.CMS.RequestValidation
{
    public class IssueRequestValidator : BaseRequestValidator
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

            if (!ValidateString(CentralData.CentralData.Request.SubjectUuid, 128))
            {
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

            if (!ValidateString(CentralData.CentralData.Request.RaRoleDn, 128))
            {
                Logger.Info($"Request validation failed.  " + InternalErrors.INVALID_RAROLEDN);
                return FailedValidationResult(ConstantStrings.ERR5022_MESSAGE);
            }

            if (CentralData.CentralData.Request.LifeCycleId != LifeCycleIds.ISSUE)
            {
                Logger.Info($"Request validation failed.  " + InternalErrors.INVALID_LIFE_CYCLE_ID);
                return FailedValidationResult(ConstantStrings.ERR5022_MESSAGE);
            }   

            // Both names must be present and at most 128 characters.
            if (!ValidateString(CentralData.CentralData.Request.FirstName, 128))
            {
                Logger.Info($"Request validation failed.  " + InternalErrors.INVALID_FIRST_NAME);
                return FailedValidationResult(ConstantStrings.ERR5022_MESSAGE);
            }

            if (!ValidateString(CentralData.CentralData.Request.LastName, 128))
            {
                Logger.Info($"Request validation failed.  " + InternalErrors.INVALID_LAST_NAME);
                return FailedValidationResult(ConstantStrings.ERR5022_MESSAGE);
            }

            // The new-passcode rules apply here, so the PIN must be within the length bounds and
            // digits only. A null PIN also lands in this branch.
            if (!ValidateNewPasscode(CentralData.CentralData.Request.UserPin))
            {
                //returned invalid PIN, default to locked
                var number = SecureRandomNext(Constants.RANDOM_PIN_LOW, Constants.RANDOM_PIN_HIGH);
                // A random value from RANDOM_PIN_LOW up to but not including RANDOM_PIN_HIGH
                // replaces the PIN in the shared request.
                CentralData.CentralData.Request.UserPin = number.ToString();                

                // The generated PIN is paired with the locked type, which overrides any type the
                // request gave.
                CentralData.CentralData.Request.IssuanceType = Constants.ISSUANCE_TYPE_LOCKED;

            }


            return new Response()
                {
                    IsSuccess = true
                };

        }

        /// <summary>
        /// Creates the failed Response with the given message.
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
