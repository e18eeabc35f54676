/*
 * Checks a self-service unlock request in the shared CentralData.CentralData.Request without
 * changing it. It runs fewer checks than the RA unlock, with no UserUuid, SsoTicket or RaRoleDn
 * tests. The checks run in order and return at the first failure after logging its internal error.
 * A failed field or lifecycle check returns ERR5022, while a failed new PIN returns ERR5027, so
 * the caller can tell a PIN-rule failure apart.
 */
using NLog;

namespace ElbeMex.CMS.RequestValidation
{
	public class SelfServiceUnlockRequestValidator : BaseRequestValidator
	{
		public override ExternalServices.Model.Responses.Response Validate()
		{
			if (!ValidateString(CentralData.CentralData.Request.SubjectUuid, 128))
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_SUBJECT_UUID}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5022_MESSAGE);
			}

			if (!ValidateString(CentralData.CentralData.Request.SessionId, 128))
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_SESSIONID}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5022_MESSAGE);
			}

			if (!ValidateString(CentralData.CentralData.Request.CodeBase, 128))
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_CODEBASE}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5022_MESSAGE);
			}

			// Refuses any lifecycle id other than self-service unlock, so another operation's
			// request cannot pass.
			if (CentralData.CentralData.Request.LifeCycleId != ExternalServices.Model.Constants.LifeCycleIds.SELFSERVICEUNLOCK)
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_LIFE_CYCLE_ID}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5022_MESSAGE);
			}

			if (!ValidateString(CentralData.CentralData.Request.SubjectCardSerialNo, 128))
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_SERIAL_NUMBER}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5022_MESSAGE);
			}

			// This is the only check that answers with ERR5027 instead of ERR5022.
			if (!ValidateNewPasscode(CentralData.CentralData.Request.NewUserPin))
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_NEW_PASSCODE}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5027_MESSAGE);
			}

            return new ExternalServices.Model.Responses.Response() { IsSuccess = true};
		}

		/// <summary>
		/// The message passed in is either ERR5022 or ERR5027.
		/// </summary>
		private ExternalServices.Model.Responses.Response FailedValidationResult(string errorMessage)
		{
			return new ExternalServices.Model.Responses.Response() { IsSuccess = false, ErrorMessage = errorMessage };
		}

		protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
	}
}
