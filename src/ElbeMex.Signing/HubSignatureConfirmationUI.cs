/*
 * Decides whether an inserted smart card may sign, and turns an incoming signing request into
 * signing content containers for the SignatureConfirmationUI dialog. Card checks match the card's
 * ATR string against two fixed tables, with outcomes set by the server-environment and middleware
 * flags from SigningConfigData and by the inherited _signingAlgorithm. Requests arrive as plain
 * text, base64-encoded JSON or a JWT. The JSON and JWT parsers store the request's algorithm in
 * _signingAlgorithm, so the card check sees the algorithm of the last parsed request. A JWT is
 * used only after a key fetched from the configured PKI URL verifies its signature, and parse
 * failures come back as SigUIErrors codes.
 */
namespace ElbeMex.Signing
{
    using CrossCutter;
    using CydaNix;
    using Microsoft.IdentityModel.Tokens;
    using Newtonsoft.Json;
    using ElbeMex.Signing.Responses;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.IdentityModel.Tokens.Jwt;
    using System.Linq;
    using System.Net;
    using System.Text;

    /// <summary>
    /// Overrides the card-support and request-processing hooks of SignatureConfirmationUI. The
    /// three configuration values are copied in the constructor and only read afterwards.
    /// </summary>
    internal class HubSignatureConfirmationUI : SignatureConfirmationUI
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// When false on a server environment, cards in _cfgchkATRs are refused outright. Under
        /// SHA256 it decides whether such cards are allowed or get MSG_OTMWNOTINSTALLED.
        /// </summary>
        private bool _isOTMiddlewareInstalled;

        /// <summary>
        /// Enables the first ATR pass in OnCheckSmartCardIsSupported, which does not depend on the
        /// algorithm. Outside a server environment only the algorithm-specific checks apply.
        /// </summary>
        private bool _isServerEnvironment;

        /// <summary>
        /// Upper bound for RequestType in JsonRequestToSigningContentContainer. Values from 1 up to
        /// the numeric value of RAW pass the range check, and only EPS or RAW get past the checks
        /// after it.
        /// </summary>
        private readonly int _jsonMaxRequestType = (int)HubJSONRequestType.RAW;

        /// <summary>
        /// Base address of the key-set endpoint; GetJWTPublicKey appends a clientId query to it. A
        /// blank value makes every JWT request fail with SigErr_JWK_Invalid.
        /// </summary>
        private string _pkiurl = string.Empty;

        /// <summary>
        /// Passes a fixed path string to the base constructor and copies the three settings.
        /// signingConfigData must not be null, or reading its properties throws.
        /// </summary>
        public HubSignatureConfirmationUI(SigningConfigData signingConfigData) : base("GARRADEX Digital\\CredentialManagement")
        {
            _isOTMiddlewareInstalled = signingConfigData.isOTMiddlewareInstalled;
            _isServerEnvironment = signingConfigData.isServerEnvironment;
            _pkiurl = signingConfigData.PKIURL;
        }

        /// <summary>
        /// Returns whether the card may be used and puts the reason in message. message is cleared
        /// first, so a true result carries no text except for an unknown algorithm. Example: on a
        /// server with the middleware missing, a _cfgchkATRs card is refused with
        /// MSG_UNSUPPORTEDCARD2 before the algorithm is looked at. With the middleware installed
        /// and SHA1, the same card is accepted.
        /// </summary>
        protected override bool OnCheckSmartCardIsSupported(string readerName, string ATRString, ref string message)
        {
            bool isSupported = false;
            message = string.Empty;

            // Check for Restricted and Supported ATRs ONLY if in UAT or Live environments.
            if (_isServerEnvironment)
            {
                // IF a restricted deniedATR is found, populate help message and return not supported.
                var atr = _deniedATRs.Where(t => t.Key.ToUpper() == ATRString.ToUpper()).Select(t => new { Key = t.Key, Value = t.Value }).FirstOrDefault();
                // Both sides are upper-cased, so the case of the hex letters does not matter, but
                // spacing must match the table keys exactly. The anonymous projection makes
                // FirstOrDefault return null when no key matches.
                if (atr != null)
                {
                    message = string.Format(Resources.MSG_UNSUPPORTEDCARD, atr.Value, readerName);
                    isSupported = false;
                    return isSupported;
                }

                // IF a restricted cfgchkATR is found, populate help message and return not supported.
                // ONLY if the middleware is NOT installed.
                if (!_isOTMiddlewareInstalled)
                {
                    // IF OTMWeb has been detected and the ATR is a cfgchkATR, accept it; otherwise, 
                    // Determine if the detected ATR is a restricted cfgchkATR, if so populate help message and return not supported.
                    atr = _cfgchkATRs.Where(t => t.Key.ToUpper() == ATRString.ToUpper()).Select(t => new { Key = t.Key, Value = t.Value }).FirstOrDefault();
                    // Reached only when the middleware flag is false. The message format takes the
                    // table's display value and the reader name.
                    if (atr != null)
                    {
                        message = string.Format(Resources.MSG_UNSUPPORTEDCARD2, atr.Value, readerName);
                        isSupported = false;
                        return isSupported;
                    }
                }
            }

            // The algorithm checks run in every environment. On a server a denied card has already
            // returned above, so MSG_UNSUPPORTEDCARDFORSHA256 is only produced outside a server
            // environment.
            if (_signingAlgorithm == SignatureAlgorithms.SHA1) // No special logic for SHA1
            {
                isSupported = true;
            }
            else if (_signingAlgorithm == SignatureAlgorithms.SHA256)
            {
                var atr = _deniedATRs.Where(t => t.Key.ToUpper() == ATRString.ToUpper()).Select(t => new { Key = t.Key, Value = t.Value }).FirstOrDefault();
                if (atr != null)
                {
                    message = string.Format(Resources.MSG_UNSUPPORTEDCARDFORSHA256, atr.Value, readerName);
                    isSupported = false;
                    return isSupported;
                }

                // Under SHA256, a _cfgchkATRs card depends only on the middleware flag. On a
                // server with the middleware missing, it was already refused above with a
                // different message.
                atr = _cfgchkATRs.Where(t => t.Key.ToUpper() == ATRString.ToUpper()).Select(t => new { Key = t.Key, Value = t.Value }).FirstOrDefault();
                if (atr != null)
                {
                    if (_isOTMiddlewareInstalled)
                    {
                        isSupported = true;
                    }
                    else
                    {
                        isSupported = false;
                        message = Resources.MSG_OTMWNOTINSTALLED;
                    }
                }
                else
                {
                    // Under SHA256, any ATR found in neither table is accepted.
                    isSupported = true;
                }
            }
            else
            {
                // Default to True for legacy reasons.
                isSupported = true;
                // The card is still accepted, but message carries MSG_UNSUPPORTEDALGORITHM, so
                // callers see text alongside a true result.
                message = Resources.MSG_UNSUPPORTEDALGORITHM;
            }

            return isSupported;
        }

        /// <summary>
        /// Converts sourceContent into containers according to the content type, and throws
        /// SigErr_UnsupportedContentType for any other type. outDataToSign is assigned in finally,
        /// so after an exception it holds whatever list was built so far, usually null.
        /// </summary>
        protected override void OnProcessSigningRequest(byte[] sourceContent, SignatureAlgorithms signingAlgorithm, SigningContentType contentType, out List<CydaNix.SigningContentContainer> outDataToSign)
        {
            List<CydaNix.SigningContentContainer> dataToSign = null;
            SigUIErrors errCode = SigUIErrors.SigErr_NoError;

            try
            {
                string content = null;

                switch (contentType.GetContentType())
                {
                    case SigningContentType.ContentTypes.Basic:
                        {
                            // Plain content is decoded as UTF-8 and placed as is between fixed
                            // HTML tags. The result is re-encoded to base64 and sent as a single
                            // container with ID "1", marked for hashing under the passed
                            // algorithm.
                            content = "<html><body><p>" + Encoding.UTF8.GetString(sourceContent) + "</p></body></html>";
                            dataToSign = new List<CydaNix.SigningContentContainer> { new CydaNix.SigningContentContainer { ID = "1", PayloadAsBase64String = Convert.ToBase64String(Encoding.UTF8.GetBytes(content)), Algorithm = signingAlgorithm, CreateHash = true } };
                        }
                        break;
                    case SigningContentType.ContentTypes.JSON:
                        {
                            errCode = this.JsonRequestToSigningContentContainer(sourceContent, signingAlgorithm, out dataToSign);
                            // A parser may report success yet leave the list null. That case is
                            // raised as SigErr_Unknown, so the exception never carries a NoError
                            // code.
                            if (errCode != SigUIErrors.SigErr_NoError || dataToSign == null)
                            {
                                throw new SignatureConfirmationUIException("Failed to process inbound JSON request. Check logs for futher information", (errCode == SigUIErrors.SigErr_NoError) ? SigUIErrors.SigErr_Unknown : errCode);
                            }
                        }
                        break;
                    case SigningContentType.ContentTypes.JWT:
                        {
                            errCode = this.JWTRequestToSigningContentContainer(sourceContent, signingAlgorithm, out dataToSign);
                            if (errCode != SigUIErrors.SigErr_NoError || dataToSign == null)
                            {
                                throw new SignatureConfirmationUIException("Failed to process inbound JWT request. Check logs for futher information", (errCode == SigUIErrors.SigErr_NoError) ? SigUIErrors.SigErr_Unknown : errCode);
                            }
                        }
                        break;
                    default:
                        {
                            throw new SignatureConfirmationUIException("The signing content type is not supported in this version", SigUIErrors.SigErr_UnsupportedContentType);
                        }
                }                
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                outDataToSign = dataToSign;
            }
        }

        /// <summary>
        /// Decodes sourceContent as ASCII base64 text that wraps UTF-8 JSON, validates the request,
        /// and returns its containers stamped with its algorithm and hash flag. errCode starts at
        /// SigErr_JSON_Invalid so that failures without a more specific code fall to the catch
        /// mapping. The out list is non-null only once a request-type branch has assigned it.
        /// </summary>
        protected SigUIErrors JsonRequestToSigningContentContainer(byte[] sourceContent, SignatureAlgorithms algorithm, out List<CydaNix.SigningContentContainer> outSigningContentContainers)
        {
            SigUIErrors errCode = SigUIErrors.SigErr_JSON_Invalid;
            List<CydaNix.SigningContentContainer> dataToSign = null;

            try
            {
                var sourceString = Encoding.ASCII.GetString(sourceContent);
                var decodedInputBytes = Convert.FromBase64String(sourceString);
                var jsonString = Encoding.UTF8.GetString(decodedInputBytes);
                // Invalid base64 or invalid JSON throws here and ends as SigErr_Unknown through
                // the catch mapping.
                CydaNix.SigningRequestsContainer signingRequest = JsonConvert.DeserializeObject<CydaNix.SigningRequestsContainer>(jsonString);

                SigUIErrors validationErr = validateJSON(signingRequest);
                if (validationErr != SigUIErrors.SigErr_NoError)
                {
                    errCode = validationErr;
                    throw new ApplicationException($"validateJSON failed with {validationErr}, validation terminating");
                }

                // Example: a RequestType of 0 or below, or above the numeric value of RAW, throws
                // a plain Exception and returns SigErr_Unknown. An in-range value other than EPS
                // or RAW returns SigErr_UnsupportedRequestType.
                if (signingRequest.RequestType > 0 && signingRequest.RequestType <= _jsonMaxRequestType)
                {
                    // EPS requests keep CreateHash set on every container. The request's
                    // SignatureAlgorithm is stored in _signingAlgorithm for the card check and
                    // stamped on each container of the deserialized list in place.
                    if (signingRequest.RequestType == (int)HubJSONRequestType.EPS) // CMS Request Type (Create Hash)
                    {
                        if (signingRequest.Version == 1) // The Version of the request.  Only Version 1 is supported
                        {
                            _signingAlgorithm = signingRequest.SignatureAlgorithm;
                            dataToSign = signingRequest.ContentContainers;

                            foreach (var item in dataToSign)
                            {
                                item.CreateHash = true;
                                item.Algorithm = signingRequest.SignatureAlgorithm;
                            }
                        }
                        else
                        {
                            throw new CydaNix.SignatureConfirmationUIException($"Version {signingRequest.Version} unsupported for Request Type: {signingRequest.RequestType}", SigUIErrors.SigErr_UnsupportedRequestVersion);
                        }
                    }
                    else if (signingRequest.RequestType == (int)HubJSONRequestType.RAW) // Non CMS Request Type (Don't create Hash)
                    {
                        // Mirrors the EPS branch, but clears CreateHash so no hash is created for
                        // these payloads.
                        if (signingRequest.Version == 1) // The Version of the request.  Only Version 1 is supported
                        {
                            _signingAlgorithm = signingRequest.SignatureAlgorithm;
                            dataToSign = signingRequest.ContentContainers;

                            foreach (var item in dataToSign)
                            {
                                item.CreateHash = false;
                                item.Algorithm = signingRequest.SignatureAlgorithm;
                            }
                        }
                        else
                        {
                            throw new CydaNix.SignatureConfirmationUIException($"Version {signingRequest.Version} unsupported for Request Type: {signingRequest.RequestType}", SigUIErrors.SigErr_UnsupportedRequestVersion);
                        }
                    }
                    else
                    {
                        throw new CydaNix.SignatureConfirmationUIException($"Unknown Request Type {signingRequest.RequestType}", SigUIErrors.SigErr_UnsupportedRequestType);
                    }
                }
                else
                {
                    throw new Exception("Signing Request Type is invalid");
                }

                // Reached only when a branch assigned the containers without throwing.
                errCode = SigUIErrors.SigErr_NoError;
            }
            catch (Exception ex)
            {
                // A SignatureConfirmationUIException, thrown directly or wrapped as the inner
                // exception, supplies its own code, such as SigErr_UnsupportedRequestVersion.
                if ((ex as CydaNix.SignatureConfirmationUIException ?? ex.InnerException as CydaNix.SignatureConfirmationUIException) is CydaNix.SignatureConfirmationUIException sigEx)
                {
                    errCode = sigEx.ErrorCode;
                }

                // Codes still at NoError or at the starting JSON_Invalid become SigErr_Unknown, so
                // this method never returns SigErr_JSON_Invalid. Any other code set by
                // validateJSON before its ApplicationException is kept.
                if (errCode == SigUIErrors.SigErr_NoError || errCode == SigUIErrors.SigErr_JSON_Invalid)
                {
                    errCode = SigUIErrors.SigErr_Unknown;
                }

                Logger.Error("Exception occurred: " + ex.Message);
            }
            finally
            {
                outSigningContentContainers = dataToSign;
            }

            return errCode;
        }

        /// <summary>
        /// Reads sourceContent as an ASCII JWT, checks its signature against a key from the key-set
        /// endpoint, and maps its algorithm claim. It then returns the containers from the payloads
        /// claim, all marked for hashing. errCode starts at NoError and is set just before each
        /// deliberate throw. Any other exception, including a malformed token, ends as
        /// SigErr_Unknown.
        /// </summary>
        protected SigUIErrors JWTRequestToSigningContentContainer(byte[] sourceContent, SignatureAlgorithms algorithm, out List<CydaNix.SigningContentContainer> outSigningContentContainers)
        {
            SigUIErrors errCode = SigUIErrors.SigErr_NoError;
            List<CydaNix.SigningContentContainer> dataToSign = null;
            CydaNix.SigningRequestsContainer signingRequest = null;

            try
            {
                // A null input returns SigErr_JWT_Invalid with a null list.
                if (sourceContent == null)
                {
                    errCode = SigUIErrors.SigErr_JWT_Invalid;
                    throw new ApplicationException("SourceContent input data is invalid");
                }

                // Get the input JWT string representation
                var inputClaims = Encoding.ASCII.GetString(sourceContent);

                // Create JWT Handler class instance
                JwtSecurityTokenHandler jwtSecurityTokenHandler = new JwtSecurityTokenHandler();

                // Set the maximum security token size (in bytes) that will be accepted for deserialization
                jwtSecurityTokenHandler.MaximumTokenSizeInBytes = inputClaims.Length;

                // Decode the input claims
                var securityToken = jwtSecurityTokenHandler.ReadJwtToken(inputClaims);

                // Get the Public Key
                SecurityKey securityKey = GetJWTPublicKey(securityToken);
                // A missing kid, a blank PKI URL, a failed download or an unmatched key all arrive
                // here as null and give SigErr_JWK_Invalid.
                if (securityKey == null)
                {
                    errCode = SigUIErrors.SigErr_JWK_Invalid;
                    throw new ApplicationException("Failed to get the JWT Public Key to verify the supplied content");
                }

                // Verify the JWT Signature
                if (!VerifyJWTSignature(jwtSecurityTokenHandler, inputClaims, securityKey))
                {
                    // VerifyJWTSignature returns false on any validation exception, so every
                    // verification failure maps to this code.
                    errCode = SigUIErrors.SigErr_JWT_SignatureVerificationFailed;
                    throw new AccessViolationException("Failed to verify the JWT Singature");
                }

                // The algorithm claim is read from the token payload, not from the JWT header. A
                // claim with a null value counts as not supplied.
                string algorithmString = securityToken.Payload.TryGetValue("algorithm", out object algorithmClaim) ? algorithmClaim?.ToString() : null;

                // If not supplied
                SignatureAlgorithms sigAlgo = SignatureAlgorithms.Unknown;
                // Example: no claim, "RS1", or unrecognised text such as "rs256" all give SHA1.
                // Only the exact string "RS256" gives SHA256.
                if (string.IsNullOrWhiteSpace(algorithmString))
                {
                    sigAlgo = SignatureAlgorithms.SHA1;
                }
                else if (algorithmString == "RS1")
                {
                    sigAlgo = SignatureAlgorithms.SHA1;
                }
                else if (algorithmString == "RS256")
                {
                    sigAlgo = SignatureAlgorithms.SHA256;
                }
                else
                {
                    sigAlgo = SignatureAlgorithms.SHA1;
                }

                // Stored before the payload is parsed, so _signingAlgorithm changes even if the
                // rest of the request then fails.
                this._signingAlgorithm = sigAlgo;

                // A token without a payloads claim throws KeyNotFoundException here and returns
                // SigErr_Unknown. Otherwise the claim's ToString text is parsed as a list of
                // containers.
                var payload = securityToken.Payload["payloads"].ToString();
                dataToSign = JsonConvert.DeserializeObject<List<CydaNix.SigningContentContainer>>(payload);

                SigUIErrors validationErr = validateJSON(dataToSign);
                if (validationErr != SigUIErrors.SigErr_NoError)
                {
                    errCode = validationErr;
                    throw new ApplicationException($"validateJSON failed with {validationErr}, validation terminating");
                }

                // Every JWT container is marked for hashing; JWT requests have no counterpart to
                // the JSON RAW mode.
                foreach (var item in dataToSign)
                {
                    item.CreateHash = true;
                    item.Algorithm = sigAlgo;
                }
            }
            catch (Exception ex)
            {
                // Only exceptions thrown without a preset code, such as token parsing errors,
                // reach this Unknown fallback.
                if (errCode == SigUIErrors.SigErr_NoError)
                {
                    errCode = SigUIErrors.SigErr_Unknown;
                }

                Logger.Error("Exception occurred: " + ex.Message);
            }
            finally
            {
                outSigningContentContainers = dataToSign;
            }

            return errCode;
        }

        /// <summary>
        /// Finds the verification key for a decoded token: the kid header selects the key, and the
        /// issuer is sent as clientId. Every failure is logged and returned as null rather than
        /// thrown. Example: the issuer "a b" gives the query {PKIURL}?clientId=a%20b.
        /// </summary>
        public SecurityKey GetJWTPublicKey(JwtSecurityToken decodedToken)
        {
            try
            {
                if (decodedToken == null)
                {
                    throw new ApplicationException("Security token Argument is invalid");
                }

                var iss = decodedToken.Issuer;

                // Get the Kid from the Header
                object kidVal = null;
                decodedToken.Header.TryGetValue("kid", out kidVal);
                if (kidVal == null)
                {
                    throw new ApplicationException("Security token Argument is invalid");
                }

                // A kid that is not a string becomes null here, and GetPublicKeyFromKID then
                // rejects it.
                string kid = kidVal as string;

                // Get the URL
                string jwksURL = this._pkiurl;

                if (string.IsNullOrWhiteSpace(jwksURL))
                {
                    throw new ApplicationException("The registry key for the target PKI URL for key validation is invalid");
                }

                // A missing issuer is sent as an empty clientId instead of failing.
                string kidQuery = $"{jwksURL}?clientId={Uri.EscapeDataString(iss ?? string.Empty)}";

                var jsonWebKeySet = DownloadJsonWebKeySet(kidQuery);
                if (jsonWebKeySet == null)
                {
                    throw new ApplicationException("Failed to download the requested Json Web Key Set");
                }

                return GetPublicKeyFromKID(jsonWebKeySet, kid);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Fetches the key set synchronously with WebClient. Network errors, blank responses and
        /// unparsable JSON are logged and return null.
        /// </summary>
        public JsonWebKeySet DownloadJsonWebKeySet(string jwkUrl)
        {
            try
            {
                using WebClient webClient = new WebClient();

                // Get the Json Web Key Set string
                string jwksString = webClient.DownloadString(jwkUrl);
                if (string.IsNullOrWhiteSpace(jwksString))
                {
                    throw new ApplicationException($"Response from {jwkUrl} is invalid");
                }

                // Deserialize the Json Key Set String into the JsonWebKeySet object
                return new JsonWebKeySet(jwksString);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns the first signing key whose KeyId equals kID, using an exact, case-sensitive
        /// comparison. It returns null when the set is null, kID is blank or no key matches.
        /// </summary>
        private static SecurityKey GetPublicKeyFromKID(JsonWebKeySet jwks, string kID)
        {
            try
            {
                if (jwks == null || string.IsNullOrWhiteSpace(kID))
                {
                    throw new ApplicationException("One or more arguments is invalid");
                }

                foreach (var key in jwks.GetSigningKeys())
                {
                    if (key.KeyId == kID)
                    {
                        Logger.Info($"Found JWK with id {kID}");
                        return key;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns true only when ValidateToken completes without throwing; any exception it raises
        /// is logged and mapped to false. Only RsaSha512 is listed as a valid algorithm, and the
        /// lifetime, audience and issuer checks are turned off.
        /// </summary>
        private static bool VerifyJWTSignature(SecurityTokenHandler securityTokenHandler, string jwt, SecurityKey publicKey)
        {
            try
            {
                TokenValidationParameters validationParameters = new TokenValidationParameters()
                {
                    ValidAlgorithms = new[] { SecurityAlgorithms.RsaSha512 },
                    IssuerSigningKey = publicKey,
                    ValidateLifetime = false,
                    ValidateAudience = false,
                    ValidateIssuer = false,
                };

                SecurityToken validatedToken;
                securityTokenHandler.ValidateToken(jwt, validationParameters, out validatedToken);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred during JWT signature verification: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// ATRs refused on a server environment, and under SHA256 in any environment. Each value is
        /// the display text placed into the refusal message, and each key is space-separated hex
        /// bytes matched after upper-casing.
        /// </summary>
        protected static Dictionary<string, string> _deniedATRs = new Dictionary<string, string>()
        {
            { "3B 7D 94 00 00 80 31 80 65 B0 83 01 01 90 83 00 90 00", Resources.VAL_SERIES4 },
            { "3B 6D 00 00 80 31 80 65 B0 83 01 01 90 83 00 90 00", Resources.VAL_SERIES4 },
            { "3B 7D 94 00 00 80 31 80 65 B0 83 01 02 90 83 00 90 00", Resources.VAL_SERIES4 },
            { "3B 7D 96 00 00 80 31 80 65 B0 83 11 48 C8 83 00 90 00", Resources.VAL_SERIES4 },
            { "3B 6A 00 FF 4A 43 4F 50 34 31 56 32 32 31", Resources.VAL_SERIES5OR6 },
            { "3B 8A 80 01 4A 43 4F 50 34 31 56 32 32 31 7F", Resources.VAL_SERIES5OR6 },
            };

        /// <summary>
        /// ATRs refused when the middleware is missing, either on a server environment or under
        /// SHA256. In all other cases these cards are accepted.
        /// </summary>
        protected static Dictionary<string, string> _cfgchkATRs = new Dictionary<string, string>()
            {
            { "3B F9 18 00 00 81 31 FE 45 4A 43 4F 50 34 31 56 32 32 AF", Resources.VAL_SERIES8 },
            { "3B ED 00 00 81 31 20 43 80 31 80 65 B0 83 00 00 00 83 00 90 00 4A", Resources.VAL_SERIES8 },
            { "3B 89 80 01 4A 43 4F 50 34 31 56 32 32 4D", Resources.VAL_SERIES8 },
            };
    }

    /// <summary>
    /// Carries a SigUIErrors code as an int, so SigningHub can turn a failure from either thread
    /// into a RequestToSignResponse.
    /// </summary>
    internal class HubSignatureConfirmationUIException : Exception
    {
        private int _errorCode;
        public HubSignatureConfirmationUIException(string message, SigUIErrors errorCode) : base(message)
        {
            this._errorCode = (int)errorCode;
        }

        public int ErrorCode
        {
            get
            {
                return this._errorCode;
            }
        }

        /// <summary>
        /// Builds a new failure response on every read, stamped with the current UTC time in
        /// round-trip format. StatusString is CANCELLED only for SigErr_UserCancelled and ERROR
        /// otherwise, and no certificate or signatures are included.
        /// </summary>
        public RequestToSignResponse RequestToSignResponse
        {
            get
            {
                return new RequestToSignResponse
                {
                    Timestamp = DateTime.UtcNow.ToString("o"),
                    StatusCode = this._errorCode,
                    Message = this.Message,
                    StatusString = (this._errorCode == (int)SigUIErrors.SigErr_UserCancelled) ? "CANCELLED" : "ERROR",
                    SigningCertificate = string.Empty,
                    Signatures = null,
                    FailedSignatures = null
                };
            }
        }
    }
}
