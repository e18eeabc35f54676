/*
 * Checks an RA renewal request held in the shared CentralData.CentralData.Request and may also
 * rewrite it. Validate runs its checks in order and returns at the first failure, logging the
 * specific internal error while the caller gets the generic ERR5022 message. An invalid current
 * PIN is not treated as a failure. Instead the PIN is replaced with a number from SecureRandomNext
 * and the issuance type is set to the locked constant, so code that reads the request afterwards
 * sees these values.
 */
using NLog;
using System;
using System.Security.Cryptography;

namespace ElbeMex.CMS.RequestValidation
{
	public class RaRenewRequestValidator : BaseRequestValidator
	{
		public override ExternalServices.Model.Responses.Response Validate()
		{
			if (!ValidateString(CentralData.CentralData.Request.UserUuid, 128))
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_USER_UUID}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5022_MESSAGE);
			}

			if (!ValidateString(CentralData.CentralData.Request.SubjectUuid, 128))
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_SUBJECT_UUID}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5022_MESSAGE);
			}

			if (!ValidateString(CentralData.CentralData.Request.SsoTicket, 128))
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_SSOTICKET}");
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

			if (!ValidateString(CentralData.CentralData.Request.RaRoleDn, 128))
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_RAROLEDN}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5022_MESSAGE);
			}

			if (CentralData.CentralData.Request.LifeCycleId != ExternalServices.Model.Constants.LifeCycleIds.RA_RENEW)
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_LIFE_CYCLE_ID}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5022_MESSAGE);
			}

			if (!ValidateString(CentralData.CentralData.Request.FirstName, 128))
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_FIRST_NAME}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5022_MESSAGE);
			}

			if (!ValidateString(CentralData.CentralData.Request.LastName, 128))
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_LAST_NAME}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5022_MESSAGE);
			}

			// The issuance type is checked here, before the PIN step that may overwrite it with
			// the locked constant; that overwritten value is not checked again.
			if (!ValidateIssuanceType(CentralData.CentralData.Request.IssuanceType))
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_ISSUANCE_TYPE}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5022_MESSAGE);
			}

			if (!ValidateString(CentralData.CentralData.Request.SubjectCardSerialNo, 128))
			{
				Logger.Info($"Request validation failed.  {ExternalServices.Model.Constants.InternalErrors.INVALID_SERIAL_NUMBER}");
				return FailedValidationResult(ExternalServices.Model.Constants.ConstantStrings.ERR5022_MESSAGE);
			}

			// Past this point Validate cannot fail: a bad PIN is replaced in the shared request
			// rather than rejected.
			if (!ValidatePasscode(CentralData.CentralData.Request.UserPin))
			{
				var number = SecureRandomNext(ExternalServices.Model.Constants.Constants.RANDOM_PIN_LOW, ExternalServices.Model.Constants.Constants.RANDOM_PIN_HIGH);
			    CentralData.CentralData.Request.UserPin = number.ToString();
				CentralData.CentralData.Request.IssuanceType = ExternalServices.Model.Constants.Constants.ISSUANCE_TYPE_LOCKED;
			}

			return new ExternalServices.Model.Responses.Response() { IsSuccess = true};
		}

		private ExternalServices.Model.Responses.Response FailedValidationResult(string errorMessage)
		{
			return new ExternalServices.Model.Responses.Response() { IsSuccess = false, ErrorMessage = errorMessage };
		}

		/// <summary>
		/// Returns a uniformly spread integer from minValue up to but not including maxValue, drawn
		/// from a cryptographic generator, rejecting draws that would bias the modulo.
		/// </summary>
		private static int SecureRandomNext(int minValue, int maxValue)
		{
			// An empty or reversed range yields minValue, which also keeps range from being zero
			// in the division below.
			if (maxValue <= minValue) return minValue;
			// Subtracting as long keeps the span exact even from int.MinValue to int.MaxValue,
			// where 4294967295 overflows int but fits in uint.
			uint range = (uint)((long)maxValue - minValue);
			// limit is the largest multiple of range not above uint.MaxValue: with minValue 1000
			// and maxValue 10000, range is 9000, uint.MaxValue % 9000 is 5295, and limit is
			// 4294962000, exactly 477218 times 9000.
			uint limit = uint.MaxValue - (uint.MaxValue % range);
			var bytes = new byte[4];
			uint value;
			using (var rng = new RNGCryptoServiceProvider())
			{
				do
				{
					rng.GetBytes(bytes);
					value = BitConverter.ToUInt32(bytes, 0);
				} while (value >= limit);
			}
			// The sum is done in long and stays below maxValue, so the int cast is exact; in the
			// example above a draw of 4294961999 gives 1000 plus 8999, so 9999.
			return (int)(minValue + (long)(value % range));
		}

		protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
	}
}
