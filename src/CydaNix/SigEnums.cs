using TaltaRen;
using System;
using System.Linq;
using System.Security.Cryptography;

namespace CydaNix
{
	/// <summary>
	/// Signing algorithms supported.
	/// </summary>
	public enum SignatureAlgorithms
	{
		/// <summary>
		/// Not set/Unknown/Not available.
		/// </summary>
		NOT_SET = -1,
		/// <summary>
		/// Unknown algorithm.
		/// </summary>
		UNKNOWN,
		/// <summary>
		/// RSASSA-PKCS1-v1_5 with SHA-1.
		/// </summary>
		RSASSA_PKCS1_v1_5_SHA_1,
		/// <summary>
		/// RSASSA-PKCS1-v1_5 with SHA-256.
		/// </summary>
		RSASSA_PKCS1_v1_5_SHA_256,
		/// <summary>
		/// Max value.
		/// </summary>
		MAX_VALUE,
		/// <summary>
		/// These aliases come after MAX_VALUE so it stays 3 (NOT_SET -1, UNKNOWN 0, SHA-1 1,
		/// SHA-256 2). New algorithms must go before MAX_VALUE. Each alias shares a value with
		/// another member, so ToString on that value may return either name.
		/// </summary>
		SHA1 = RSASSA_PKCS1_v1_5_SHA_1, SHA256 = RSASSA_PKCS1_v1_5_SHA_256, Unknown = UNKNOWN,
	};

	/// <summary>
	/// User options used during smart card initialisation.
	/// </summary>
	public enum SCardInitOptions : uint
	{
		/// <summary>
		/// Default initialisation options.
		/// </summary>
		NONE			= 0x00,
		/// <summary>
		/// Enable PIV-3S support.
		/// </summary>
		ENABLE_PIV3S	= 0x01
	}

	/// <summary>
	/// Signing options.
	/// </summary>
	public enum SCardSignOptions
	{
		/// <summary>
		/// No options.
		/// </summary>
		NONE = 0x00,
		/// <summary>
		/// Disable the check that the certificate has the non-repudation KeyUsage extension.
		/// </summary>
		DISABLE_NON_REPUDIATION_CHECK = 0x01,
		/// <summary>
		/// Base64 encode the returned signature.
		/// </summary>
		BASE64 = 0x02,
		/// <summary>
		/// Base64 encode the returned signature, then add line breaks (76 chars per line).
		/// </summary>
		BASE64_LINEBREAKS = 0x02 | 0x04,
		/// <summary>
		/// Disable removal of stagnant certificates from the Machine Personal Certificate area.
		/// </summary>
		DISABLE_STAGNANT_CERT_REMOVAL = 0x08
	}

	/// <summary>
	/// Errors that can be returned when processing a signature.
	/// </summary>
	public enum SigUIErrors
	{
		/// <summary>
		/// Success.
		/// </summary>
		[StringValue("Success")]
		SUCCESS = 0x00000000,
		/// <summary>
		/// UI State not known.
		/// </summary>
		[StringValue("UI State not known")]
		UNKNOWN = 0x53494701,
		/// <summary>
		/// Invalid argument encountered.
		/// </summary>
		[StringValue("Invalid argument encountered")]
		INVALID_ARG = 0x53494702,
		/// <summary>
		/// An Internal error occurred.
		/// </summary>
		[StringValue("An Internal error occurred")]
		INTERNAL_ERR = 0x53494703,
		/// <summary>
		/// Uninitialized.
		/// </summary>
		[StringValue("Uninitialized")]
		UNINITIALIZED = 0x53494704,
		/// <summary>
		/// No X.509 Signing certificate found.
		/// </summary>
		[StringValue("No X.509 Signing certificate found")]
		SIGNING_CERT_NOT_FOUND = 0x53494705,
		/// <summary>
		/// Digital signing operation failed.
		/// </summary>
		[StringValue("Digital signing operation failed")]
		SIGNING_FAILED = 0x53494706,
		/// <summary>
		/// Failed to validate the digest.
		/// </summary>
		[StringValue("Failed to validate the digest")]
		DIGEST_VALIDATION_FAILED = 0x53494707,
		/// <summary>
		/// Unsupported Digital Signing Algorithm.
		/// </summary>
		[StringValue("Unsupported Digital Signing Algorithm")]
		ALGORITHM_UNSUPPORTED = 0x53494708,
		/// <summary>
		/// Digital Signing Algorithm not implemented.
		/// </summary>
		[StringValue("Digital Signing Algorithm not implemented")]
		ALGORITHM_NOT_IMPLEMENTED = 0x53494709,
		/// <summary>
		/// A Smart Card is not present in the target reader.
		/// </summary>
		[StringValue("A Smart Card is not present in the target reader")]
		NO_SMART_CARD = 0x5349470A,
		/// <summary>
		/// Content Type not supported.
		/// </summary>
		[StringValue("Content Type not supported")]
		UNSUPPORTED_CONTENT = 0x5349470B,
		/// <summary>
		/// Data content format is invalid or failed during processing.
		/// </summary>
		[StringValue("Data content format is invalid or failed during processing")]
		CONTENT_FORMATTING = 0x5349470C,
		/// <summary>
		/// Digital Signing operation cancelled by the user.
		/// </summary>
		[StringValue("Digital Signing operation cancelled by the user")]
		CANCELLED = 0x5349470D,
		/// <summary>
		/// The Smart Card pin number is invalid.
		/// </summary>
		[StringValue("The Smart Card pin number is invalid")]
		PIN_INVALID = 0x5349470E,
		/// <summary>
		/// The Smart Card is blocked.
		/// </summary>
		[StringValue("The Smart Card is blocked")]
		CARD_BLOCKED = 0x5349470F,
		/// <summary>
		/// Failed during obtaining request validation component.
		/// </summary>
		[StringValue("Failed during obtaining request validation component")]
		OBTAIN_VALIDATION_COMPONENT_FAIL = 0x53494710,
		/// <summary>
		/// Failed to verify source data integrity.
		/// </summary>
		[StringValue("Failed to verify source data integrity")]
		REQUEST_VALIDATION_FAIL = 0x53494711,
		/// <summary>
		/// Signing request data is invalid/
		/// </summary>
		[StringValue("Signing request data is invalid")]
		REQUEST_DATA_INVALID = 0x53494712,
		/// <summary>
		/// One or more internal Digital Signature processing error occured.
		/// </summary>
		[StringValue("One or more internal Digital Signature processing error occured")]
		INTERNAL_SIGNATURE_PROCESSING_ERROR = 0x53494713,
		/// <summary>
		/// The supplied Smart Card is unable to be used due to it being unsupported or the platform not being correctly configured.
		/// </summary>
		[StringValue("The supplied Smart Card is unable to be used due to it being unsupported or the platform not being correctly configured")]
		SMARTCARD_UNSUPPORTED = 0x53494714,
		/// <summary>
		/// Maximum values.
		/// </summary>
		[StringValue("Maximum values")]
		MAX_VALUES = 0x53494715,
		/// <summary>
		/// The supplied value is not a common return code.
		/// </summary>
		[StringValue("The supplied value is not a common return code")]
		UNSUPPORTED = 0x53494715,
		// the names the signing hub uses
		[StringValue("Success")] SigErr_NoError = SUCCESS,
		/// <summary>
		/// The hub names reuse existing codes rather than adding values, so MAX_VALUES stays the
		/// upper bound. Each one repeats its target's StringValue text, so a lookup by value yields
		/// the same text whichever name the runtime picks.
		/// </summary>
		[StringValue("UI State not known")] SigErr_Unknown = UNKNOWN,
		[StringValue("Content Type not supported")] SigErr_UnsupportedContentType = UNSUPPORTED_CONTENT,
		[StringValue("Data content format is invalid or failed during processing")] SigErr_JSON_Invalid = CONTENT_FORMATTING,
		[StringValue("Signing request data is invalid")] SigErr_UnsupportedRequestVersion = REQUEST_DATA_INVALID,
		/// <summary>
		/// Three hub names share REQUEST_DATA_INVALID, so the numeric code alone cannot tell which
		/// of them was meant. Switching on these values needs one case per distinct code, or the
		/// cases collide.
		/// </summary>
		[StringValue("Signing request data is invalid")] SigErr_UnsupportedRequestType = REQUEST_DATA_INVALID,
		[StringValue("Signing request data is invalid")] SigErr_JWT_Invalid = REQUEST_DATA_INVALID,
		[StringValue("Failed during obtaining request validation component")] SigErr_JWK_Invalid = OBTAIN_VALIDATION_COMPONENT_FAIL,
		[StringValue("Failed to verify source data integrity")] SigErr_JWT_SignatureVerificationFailed = REQUEST_VALIDATION_FAIL,
		[StringValue("Digital Signing operation cancelled by the user")] SigErr_UserCancelled = CANCELLED
	}

	/// <summary>
	/// Signing status.
	/// </summary>
	public enum SignStatus
	{
		/// <summary>
		/// Unknown status.
		/// </summary>
		UNKNOWN,
		/// <summary>
		/// Message routed.
		/// </summary>
		ROUTED,
		/// <summary>
		/// Message handled correctly.
		/// </summary>
		NORMAL,
		/// <summary>
		/// Failed.
		/// </summary>
		FAILURE
	}

	/// <summary>
	/// Request signature UI state.
	/// </summary>
	public enum SigningClosingState
	{
		/// <summary>
		/// Unknown state.
		/// </summary>
		UNKNOWN = -1,
		/// <summary>
		/// Check prior SignerSignEx return code.
		/// </summary>
		QUERY = 0,
		/// <summary>
		/// Fail.
		/// </summary>
		HARD_FAIL = 1,
		/// <summary>
		/// Fail and return a specific status.
		/// </summary>
		ERROR = 2,
		/// <summary>
		/// Override return code with the 'Warning' status.
		/// </summary>
		WARN = 3,
		/// <summary>
		/// Override return code with the 'Success' status.
		/// </summary>
		SUCCESS = 4
	}

	/// <summary>
	/// Status of the smart card extension.
	/// </summary>
	public enum PIVExtensionStatus
	{
		/// <summary>
		/// Not running.
		/// </summary>
		NotRunning,
		/// <summary>
		/// Initialized
		/// </summary>
		Initialized,
		/// <summary>
		/// Running.
		/// </summary>
		Running
	}

	/// <summary>
	/// Signing progress UI state.
	/// </summary>
	public enum SigningProgressImage
	{
		/// <summary>
		/// No progress form.
		/// </summary>
		UNKNOWN = 0,
		/// <summary>
		/// Show 'processing' image.
		/// </summary>
		PROCESSING = 1,
		/// <summary>
		/// Show 'error' image.
		/// </summary>
		ERROR = 2
	}

	/// <summary>
	/// WinErrors that we might (possibly) see from CryptoAPI
	/// calls relating to signing.
	/// </summary>
	public enum WinErrors
	{
		/// <summary>
		/// These HRESULTs have the high bit set and exceed int.MaxValue, so unchecked turns them
		/// into negative ints. For example, 0x80090016 becomes -2146893802. Compare them against
		/// int results; a uint holding the same bits will not match without a cast.
		/// </summary>
		NTE_DOUBLE_ENCRYPT		= unchecked((int)0x80090012),
		NTE_BAD_PROVIDER		= unchecked((int)0x80090013),
		NTE_BAD_PROV_TYPE		= unchecked((int)0x80090014),
		NTE_BAD_PUBLIC_KEY		= unchecked((int)0x80090015),
		NTE_BAD_KEYSET			= unchecked((int)0x80090016),
		NTE_PROV_TYPE_NOT_DEF	= unchecked((int)0x80090017),
		NTE_PROV_TYPE_ENTRY_BAD	= unchecked((int)0x80090018),
		NTE_KEYSET_NOT_DEF		= unchecked((int)0x80090019),
		NTE_KEYSET_ENTRY_BAD	= unchecked((int)0x8009001A),
		NTE_PROV_TYPE_NO_MATCH	= unchecked((int)0x8009001B),
		NTE_SIGNATURE_FILE_BAD	= unchecked((int)0x8009001C),

		/// <summary>
		/// These are plain Win32 codes, not HRESULTs, so they stay positive. An HRESULT-wrapped
		/// form such as 0x80070545 will not equal them.
		/// </summary>
		ERROR_BAD_TOKEN_TYPE = unchecked((int)0x00000545),
		ERROR_INTERNAL_ERROR = unchecked((int)0x0000054F),
	}
}
