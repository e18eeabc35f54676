/*
 * Exposes a SignalR hub through which a client, after an Origin check, reads the host's version or
 * submits a signing request. RequestToSign gathers configuration into SigningConfigData and runs
 * HubSignatureConfirmationUI on a dedicated STA thread. It waits for that thread and turns the
 * signed results into a RequestToSignResponse. Failures in either thread travel as
 * HubSignatureConfirmationUIException and are returned as error responses rather than thrown to
 * the client. GetHubVersion likewise reports its errors inside its response object.
 */
namespace ElbeMex.Signing
{
    using ElbeMex.Signing.Responses;
    using CrossCutter.Crypto;

    using Microsoft.AspNet.SignalR;
    using Microsoft.AspNet.SignalR.Hubs;
    using Microsoft.IdentityModel.Tokens;

    using NLog;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Reflection;
    using System.IdentityModel.Tokens.Jwt;

    public class SigningHub : Hub
    {
        /// <summary>
        /// Error code placed in GetHubVersion's failure response.
        /// </summary>
        private const uint API_ERR_INTERNAL = 1;

        /// <summary>
        /// The logger
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the entry assembly's version string after the Origin check. Any failure,
        /// including a refused origin, yields IsSuccess false with the exception message and code
        /// 1.
        /// </summary>
        public ElbeMex.Signing.Responses.GetHubVersionResponse GetHubVersion()
        {
            Logger.Info("GetHubVersion()");

            GetHubVersionResponse response = new GetHubVersionResponse();

            try
            {
                this.CheckAccessAllowedToSigningHub();

                string version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();

                response.Version = version;

                response.IsSuccess = true;

                Logger.Info("GetHubVersion success.");
            }
            catch (Exception exception)
            {
                response.Version = string.Empty;
                response.IsSuccess = false;
                response.ErrorDescription = exception.Message;
                response.ErrorCode = API_ERR_INTERNAL;

                Logger.Info("GetHubVersion failed.  Error description is: " + exception.Message);
            }

            return response;
        }

        /// <summary>
        /// Throws MethodAccessException when SigningHubCorsPolicyProvider does not allow the Origin
        /// header's URI. A missing or malformed header throws from the Uri constructor instead, so
        /// callers see a different exception type.
        /// </summary>
        private void CheckAccessAllowedToSigningHub()
        {
            SigningHubCorsPolicyProvider corsPolicyProvider = new SigningHubCorsPolicyProvider();

            Uri originUrl = new Uri(this.Context.Headers["Origin"]);

            if (corsPolicyProvider.IsAllowedOrigin(originUrl) == false)
            {
                throw new MethodAccessException("Access is not allowed to the Signing hub.");
            }
        }

        /// <summary>
        /// Handles one signing request from start to finish and always returns a response object.
        /// The jwtPacket text goes to the dialog's Initialize, with JSON declared as the supported
        /// content format.
        /// </summary>
        public RequestToSignResponse RequestToSign(string jwtPacket)
        {
            RequestToSignResponse resp = null;
            // Set by the UI thread and read after Join, which makes that thread's writes to this
            // variable and to resp visible here.
            HubSignatureConfirmationUIException thrdException = null;

            try
            {
                this.CheckAccessAllowedToSigningHub();
                SupportedContentTypes sctype = new SupportedContentTypes(HubSigningContentFormats.JSON);

                CrossCutter.ConfigReader cfgRdr = new CrossCutter.ConfigReader();
                bool isServerEnvironment = cfgRdr.GetBool(CrossCutter.ConfigurationKeys.IsServerEnvironment);
                string PKIURL = cfgRdr.GetString(CrossCutter.ConfigurationKeys.PKIURL);

                bool isOTMiddlewareInstalled = CentralData.CentralData.PlatformData.IsLatestOTMiddlewareInstalled;               

                // Bundles the settings read above; the dialog copies them in its constructor.
                var signingConfigData = new SigningConfigData()
                {
                    isOTMiddlewareInstalled = isOTMiddlewareInstalled,
                    isServerEnvironment = isServerEnvironment,
                    PKIURL = PKIURL
                };

                // We must spin the UI off into its own thread as we are not in STAThread mode
                // as the SignalR thead is impermanent.
                System.Threading.Thread uiThread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        // Created on the STA thread so its window belongs to that thread. An
                        // Initialize failure is reported with the dialog's own message and code.
                        HubSignatureConfirmationUI uiInst = new HubSignatureConfirmationUI(signingConfigData);

                        if (!uiInst.Initialize(jwtPacket, sctype))
                        {
                            throw new HubSignatureConfirmationUIException(uiInst.ResultMessage, uiInst.ErrorCode);
                        }

                        // Blocks this thread until the user closes the dialog.
                        uiInst.ShowDialog();

                        Console.WriteLine(uiInst.DialogResult);
                        Console.WriteLine("Result Message: " + uiInst.ResultMessage);
                        Console.WriteLine($"Result Code: {uiInst.ErrorCode}");
                        // Cancel and Abort carry the dialog's own error code, so the response
                        // shows CANCELLED only when that code is SigErr_UserCancelled.
                        if (uiInst.DialogResult == System.Windows.Forms.DialogResult.Cancel ||
                            uiInst.DialogResult == System.Windows.Forms.DialogResult.Abort)
                        {
                            throw new HubSignatureConfirmationUIException(uiInst.ResultMessage, uiInst.ErrorCode);
                        }

                        CydaNix.SignedDataContainer signDataResp = uiInst.SignedDataResult;

                        // A dialog that closes normally with no results is treated as an unknown
                        // error, not as an empty success.
                        if (signDataResp.SignedDataResults == null || signDataResp.SignedDataResults.Count == 0)
                        {
                            throw new HubSignatureConfirmationUIException("There are no digital signature items in the signing result object", CydaNix.SigUIErrors.SigErr_Unknown);
                        }

                        if (!this.PrepareRequestToSignResponse(signDataResp, uiInst.ErrorCode, uiInst.ResultMessage, out resp))
                        {
                            throw new HubSignatureConfirmationUIException("Failed to prepare the required response data", CydaNix.SigUIErrors.SigErr_Unknown);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exact-type test passes through only
                        // HubSignatureConfirmationUIException itself. Any other exception is
                        // replaced by a generic internal-error message with SigErr_Unknown, and
                        // its original message is not kept.
                        if (ex.GetType() == typeof(HubSignatureConfirmationUIException))
                        {
                            thrdException = ex as HubSignatureConfirmationUIException;
                        }
                        else
                        {
                            thrdException = new HubSignatureConfirmationUIException("Internal Error encountered during signing request processing", CydaNix.SigUIErrors.SigErr_Unknown);
                        }

                    }
                });

                // The apartment state must be set before Start. Join then holds the hub call until
                // the dialog thread has finished.
                uiThread.SetApartmentState(System.Threading.ApartmentState.STA);

                uiThread.Start();
                uiThread.Join();

                // Rethrowing moves a UI-thread failure into the catch blocks below, which turn it
                // into a response.
                if (thrdException != null)
                {
                    throw thrdException;
                }
            }
            catch (MethodAccessException ex)
            {
                // A refused origin becomes an error response whose message includes the refusal
                // text.
                string exceptMsg = $"Exception at top level in Signing Hub - RequestToSign. Error message: {ex.Message}";
                Logger.Error(exceptMsg);
                resp = new HubSignatureConfirmationUIException(exceptMsg, CydaNix.SigUIErrors.SigErr_Unknown).RequestToSignResponse;
            }
            catch (Exception ex)
            {
                Logger.Error($"Unexpected Exception at top level in Signing Hub. Error message: {ex.Message}");

                // Exceptions from the UI thread keep their code and message. Anything else, such
                // as a configuration read failure or a bad Origin header, gets a generic
                // initialisation error.
                if (ex.GetType() == typeof(HubSignatureConfirmationUIException))
                {
                    resp = (ex as HubSignatureConfirmationUIException).RequestToSignResponse;
                }
                else
                {
                    resp = new HubSignatureConfirmationUIException("Internal Error encountered during signing request initalisation", CydaNix.SigUIErrors.SigErr_Unknown).RequestToSignResponse;
                }

            }

            return resp;
        }

        /// <summary>
        /// Copies the certificate, overall status and message, then splits the results by
        /// ErrorCode: zero goes to Signatures and any other value to FailedSignatures. Example:
        /// results with codes 0, 0 and 5 give two signatures and one failure, while StatusCode
        /// still shows the dialog's overall code. Any exception, such as a null container or a
        /// result without a SigningRequest, returns false with a null response.
        /// </summary>
        protected bool PrepareRequestToSignResponse(CydaNix.SignedDataContainer signedDataCont, CydaNix.SigUIErrors sigUIError, string message, out RequestToSignResponse outResponse)
        {
            bool success = false;

            RequestToSignResponse resp = new RequestToSignResponse();

            try
            {
                if (signedDataCont == null)
                {
                    throw new ArgumentException("Signed Data Container argument is invalid");
                }

                resp.Timestamp = DateTime.UtcNow.ToString("o");
                resp.SigningCertificate = signedDataCont.Base64SigningCertificate;
                resp.StatusCode = (int)sigUIError;
                resp.StatusString = sigUIError.ToStringValue();
                resp.Message = message;

                List<CydaNix.SignedDataResult> successItems = signedDataCont.SignedDataResults.FindAll(delegate (CydaNix.SignedDataResult sigRes)
                {
                    return sigRes.ErrorCode == 0; // Ignore all of the User Cancelled, Device Timeouts, Internal Errors etc.
                });

                if (successItems != null)
                {
                    // Create the Payload and Signature Response Structures
                    resp.Signatures = new List<SuccessfulSigningResult>();

                    foreach (CydaNix.SignedDataResult res in successItems)
                    {
                        resp.Signatures.Add(new SuccessfulSigningResult
                        {
                            ID = res.SigningRequest.ID,
                            Payload = res.SigningRequest.PayloadAsBase64String,
                            DigitalSignature = res.Base64GeneratedSignature
                        });
                    }
                }

                List<CydaNix.SignedDataResult> failedItems = signedDataCont.SignedDataResults.FindAll(delegate (CydaNix.SignedDataResult sigRes)
                {
                    return sigRes.ErrorCode != 0;
                });

                if (failedItems != null)
                {
                    resp.FailedSignatures = new List<FailedSigningResult>();

                    foreach (CydaNix.SignedDataResult res in failedItems)
                    {
                        resp.FailedSignatures.Add(new FailedSigningResult
                        {
                            ID = res.SigningRequest.ID,
                            Payload = res.SigningRequest.PayloadAsBase64String,
                            ErrorCode = (int)res.ErrorCode,
                            ErrorMessage = res.ErrorMessage
                        });


                    }
                }

                success = true;
            }
            catch (Exception)
            {
                success = false;
                resp = null;
            }
            finally
            {
                outResponse = resp;
            }

            return success;
        }
    }
}
