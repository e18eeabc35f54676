/*
 * Checks a PIN verification request in the shared CentralData.CentralData.Request: SubjectUuid
 * must pass ValidateString with a bound of 128, then UserPin must pass ValidatePasscode. A bad
 * subject returns ERR5022 and a bad PIN returns ERR5027, each after logging its internal error; no
 * lifecycle id is checked.
 */
using NLog;

namespace ElbeMex.CMS.RequestValidation
{
	public class SelfServiceVerifyPinRequestValidator : BaseRequestValidator
	{
		public override ExternalServices.Model.Responses.Response Validate()
		{
			if (!ValidateString(CentralData.CentralData.Request.SubjectUuid, 128))
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_SUBJECT_UUID}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5022_MESSAGE);
			}

			if (!ValidatePasscode(CentralData.CentralData.Request.UserPin))
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_PASSCODE}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5027_MESSAGE);
			}

            // Reached only when both checks pass; no ErrorMessage is set.
            return new ExternalServices.Model.Responses.Response() { IsSuccess = true};
		}

		private ExternalServices.Model.Responses.Response FailedValidationResult(string errorMessage)
		{
			return new ExternalServices.Model.Responses.Response() { IsSuccess = false, ErrorMessage = errorMessage };
		}

		protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
	}
}
