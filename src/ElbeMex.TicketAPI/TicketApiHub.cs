/*
 * Exposes the ticket operations to SignalR clients as hub methods. Each method calls
 * ITicketApiWrapper and converts the outcome into an ApiResponse subclass, so exceptions never
 * reach the client. The handle that the ticket, destroy, version and finalize calls need comes
 * from Initialize; the hub stores no handle, so the client carries it between calls. The three
 * Secure methods fetch the same tickets as their plain counterparts, encrypt the ASCII bytes with
 * AESUtils and return the encoded result. Every outcome, including each failure, is logged at Info
 * level.
 */
using System;
using System.Reflection;
using System.Text;
using CrossCutter.Crypto;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using ElbeMex.TicketAPI.Interfaces;
using ElbeMex.TicketAPI.Responses;
using NLog;

namespace ElbeMex.TicketAPI
{
    public class TicketApiHub : Hub
    {
        /// <summary>
        /// One NLog logger shared by all hub instances.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// This code goes into ErrorCode whenever the caught exception is not a TicketApiException.
        /// One example is a DllNotFoundException raised when TicketApiDLL.dll cannot be loaded.
        /// </summary>
        private const uint TCK_API_ERR_INTERNAL = 1;
        private readonly ITicketApiWrapper _wrapper;
        /// <summary>
        /// The array is static, so every hub instance builds its AESUtils from the same 32 bytes.
        /// Whoever decodes the secure tokens needs the same key material.
        /// </summary>
        private static readonly byte[] Key = new byte[32];
        /// <summary>
        /// Built per hub instance in both constructors, and used only by the three Secure methods.
        /// </summary>
        private readonly AESUtils _AESMngr;

        /// <summary>
        /// Wires the hub to the DLL through TicketApiWrapper, which in turn uses NativeTicketApi.
        /// </summary>
        public TicketApiHub()
        {
            _wrapper = new TicketApiWrapper();
            _AESMngr = new AESUtils(Key);
        }

        /// <summary>
        /// Accepts any ITicketApiWrapper in place of the DLL-backed one. A null wrapper is not
        /// rejected here; every ticket call would then fail with TCK_API_ERR_INTERNAL.
        /// </summary>
        public TicketApiHub(ITicketApiWrapper wrapper)
        {
            _wrapper = wrapper;
            _AESMngr = new AESUtils(Key);
        }

        /// <summary>
        /// Opens a native session and returns its handle. The wrapper throws when the DLL returns
        /// handle 0, so Handle is nonzero when IsSuccess is true and is set to 0 otherwise.
        /// </summary>
        public InitializeResponse Initialize()
        {
            Logger.Info("Initialize()");
            var initializeResponse = new InitializeResponse();
            try
            {
                uint handle = _wrapper.TicketApiInitialize();
                initializeResponse.Handle = handle;
                initializeResponse.IsSuccess = true;
                Logger.Info($"Initialize success.  Handle is: {handle}");
            }
            catch (TicketApiException tae)
            {
                // The TicketApiException clause must stay ahead of the general Exception clause,
                // or the compiler rejects the narrower clause as unreachable. The exception
                // carries the DLL's last error code and description, which pass to the client
                // unchanged.
                initializeResponse.Handle = 0;
                initializeResponse.IsSuccess = false;
                initializeResponse.ErrorDescription = tae.Message;
                initializeResponse.ErrorCode = tae.ErrorCode;
                Logger.Info($"Initialize failed.  Error code is: {tae.ErrorCode}.  Error description is: {tae.Message}");
            }
            catch (Exception ex)
            {
                // Any other exception reports its own message together with the internal code.
                initializeResponse.Handle = 0;
                initializeResponse.IsSuccess = false;
                initializeResponse.ErrorDescription = ex.Message;
                initializeResponse.ErrorCode = TCK_API_ERR_INTERNAL;
                Logger.Info($"Initialize failed.  Error description is: {ex.Message}");
            }

            return initializeResponse;
        }

        /// <summary>
        /// With the default wrapper, finalizing returns no status to check, so this method reports
        /// failure only when the call throws.
        /// </summary>
        public FinalizeResponse Finalize(uint handle)
        {
            Logger.Info("Finalize()");
            var finalizeResponse = new FinalizeResponse();
            try
            {
                _wrapper.TicketApiFinalize(handle);
                finalizeResponse.IsSuccess = true;
                Logger.Info("Finalize success.");
            }
            catch (TicketApiException tae)
            {
                finalizeResponse.IsSuccess = false;
                finalizeResponse.ErrorDescription = tae.Message;
                finalizeResponse.ErrorCode = tae.ErrorCode;
                Logger.Info($"Finalize failed.  Error code is: {tae.ErrorCode}.  Error description is: {tae.Message}");
            }
            catch (Exception ex)
            {
                finalizeResponse.IsSuccess = false;
                finalizeResponse.ErrorDescription = ex.Message;
                finalizeResponse.ErrorCode = TCK_API_ERR_INTERNAL;
                Logger.Info($"Finalize failed.  Error description is: {ex.Message}");
            }

            return finalizeResponse;
        }

        /// <summary>
        /// Returns the plain ticket in Token. On any failure, Token is set to an empty string
        /// rather than left null.
        /// </summary>
        public GetTicketResponse GetTicket(uint handle)
        {
            Logger.Info("GetTicket()");
            var getTicketResponse = new GetTicketResponse();
            try
            {
                String ticket = _wrapper.GetTicket(handle);
                getTicketResponse.Token = ticket;
                getTicketResponse.IsSuccess = true;
                Logger.Info("GetTicket success.");
            }
            catch (TicketApiException tae)
            {
                getTicketResponse.Token = String.Empty;
                getTicketResponse.IsSuccess = false;
                getTicketResponse.ErrorDescription = tae.Message;
                getTicketResponse.ErrorCode = tae.ErrorCode;
                Logger.Info($"GetTicket failed.  Error code is: {tae.ErrorCode}.  Error description is: {tae.Message}");
            }
            catch (Exception ex)
            {
                getTicketResponse.Token = String.Empty;
                getTicketResponse.IsSuccess = false;
                getTicketResponse.ErrorDescription = ex.Message;
                getTicketResponse.ErrorCode = TCK_API_ERR_INTERNAL;
                Logger.Info($"GetTicket failed.  Error description is: {ex.Message}");
            }     
            
            return getTicketResponse;
        }

        /// <summary>
        /// Follows the same flow as GetTicket but uses the new-ticket entry point. The wrapper
        /// treats a nonzero status as failure.
        /// </summary>
        public GetNewTicketResponse GetNewTicket(uint handle)
        {
            Logger.Info("GetNewTicket()");
            var getNewTicketResponse = new GetNewTicketResponse();
            try
            {
                var ticket = _wrapper.GetNewTicket(handle);
                getNewTicketResponse.Token = ticket;
                getNewTicketResponse.IsSuccess = true;
                Logger.Info("GetNewTicket success.");
            }
            catch (TicketApiException tae)
            {
                getNewTicketResponse.Token = String.Empty;
                getNewTicketResponse.IsSuccess = false;
                getNewTicketResponse.ErrorDescription = tae.Message;
                getNewTicketResponse.ErrorCode = tae.ErrorCode;
                Logger.Info($"GetNewTicket failed.  Error code is: {tae.ErrorCode}.  Error description is: {tae.Message}");
            }
            catch (Exception ex)
            {
                getNewTicketResponse.Token = String.Empty;
                getNewTicketResponse.IsSuccess = false;
                getNewTicketResponse.ErrorDescription = ex.Message;
                getNewTicketResponse.ErrorCode = TCK_API_ERR_INTERNAL;
                Logger.Info($"GetNewTicket failed.  Error description is: {ex.Message}");
            }     
            
            return getNewTicketResponse;
        }

        /// <summary>
        /// Follows the same flow as GetTicket but uses the no-auth entry point. The error handling
        /// and the empty Token on failure are identical.
        /// </summary>
        public GetTicketNoAuthResponse GetTicketNoAuth(uint handle)
        {
            Logger.Info("GetTicketNoAuth()");
            var getTicketNoAuthResponse = new GetTicketNoAuthResponse();
            try
            {
                var ticket = _wrapper.GetTicketNoAuth(handle);
                getTicketNoAuthResponse.Token = ticket;
                getTicketNoAuthResponse.IsSuccess = true;
                Logger.Info("GetTicketNoAuth success.");
            }
            catch (TicketApiException tae)
            {
                getTicketNoAuthResponse.Token = String.Empty;
                getTicketNoAuthResponse.IsSuccess = false;
                getTicketNoAuthResponse.ErrorDescription = tae.Message;
                getTicketNoAuthResponse.ErrorCode = tae.ErrorCode;
                Logger.Info($"GetTicketNoAuth failed.  Error code is: {tae.ErrorCode}.  Error description is: {tae.Message}");
            }
            catch (Exception ex)
            {
                getTicketNoAuthResponse.Token = String.Empty;
                getTicketNoAuthResponse.IsSuccess = false;
                getTicketNoAuthResponse.ErrorDescription = ex.Message;
                getTicketNoAuthResponse.ErrorCode = TCK_API_ERR_INTERNAL;
                Logger.Info($"GetTicketNoAuth failed.  Error description is: {ex.Message}");
            }     
            
            return getTicketNoAuthResponse;
        }

        /// <summary>
        /// Calls the DLL's destroy function for the handle. The wrapper throws on a nonzero status,
        /// and the response carries only the success and error fields.
        /// </summary>
        public DestroyTicketResponse DestroyTicket(uint handle)
        {
            Logger.Info("DestroyTicket()");
            var destroyTicketResponse = new DestroyTicketResponse();
            try
            {
                _wrapper.DestroyTicket(handle);
                destroyTicketResponse.IsSuccess = true;
                Logger.Info("DestroyTicket success.");
            }
            catch (TicketApiException tae)
            {
                destroyTicketResponse.IsSuccess = false;
                destroyTicketResponse.ErrorDescription = tae.Message;
                destroyTicketResponse.ErrorCode = tae.ErrorCode;
                Logger.Info($"DestroyTicket failed.  Error code is: {tae.ErrorCode}.  Error description is: {tae.Message}");
            }
            catch (Exception ex)
            {
                destroyTicketResponse.IsSuccess = false;
                destroyTicketResponse.ErrorDescription = ex.Message;
                destroyTicketResponse.ErrorCode = TCK_API_ERR_INTERNAL;
                Logger.Info($"DestroyTicket failed.  Error description is: {ex.Message}");
            }            
            
            return destroyTicketResponse;
        }

        /// <summary>
        /// Returns the version number for the given component type. The wrapper treats 0 as
        /// failure, and both catch clauses also set Version to 0, so Version is 0 whenever
        /// IsSuccess is false.
        /// </summary>
        public GetApiVersionResponse GetApiVersion(uint handle, uint apiComponentType)
        {
            Logger.Info("GetApiVersion()");
            var getApiVersionResponse = new GetApiVersionResponse();
            try
            {
                var version = _wrapper.GetApiVersion(handle, apiComponentType);
                getApiVersionResponse.IsSuccess = true;
                getApiVersionResponse.Version = version;
                Logger.Info("GetApiVersion success.");
            }
            catch (TicketApiException tae)
            {
                getApiVersionResponse.IsSuccess = false;
                getApiVersionResponse.ErrorDescription = tae.Message;
                getApiVersionResponse.ErrorCode = tae.ErrorCode;
                getApiVersionResponse.Version = 0;
                Logger.Info($"GetApiVersion failed.  Error code is: {tae.ErrorCode}.  Error description is: {tae.Message}");
            }
            catch (Exception ex)
            {
                getApiVersionResponse.IsSuccess = false;
                getApiVersionResponse.ErrorDescription = ex.Message;
                getApiVersionResponse.ErrorCode = TCK_API_ERR_INTERNAL;
                getApiVersionResponse.Version = 0;
                Logger.Info($"GetApiVersion failed.  Error description is: {ex.Message}");
            }

            return getApiVersionResponse;
        }

        /// <summary>
        /// Fetches the same ticket as GetTicket, then returns its encrypted and encoded form
        /// instead of the plain text.
        /// </summary>
        public GetTicketSecureResponse GetTicketSecure(uint handle)
        {
            Logger.Info("GetTicketSecure()");
            var getTicketSecureResponse = new GetTicketSecureResponse();
            try
            {
                var encodedTicket = String.Empty;

                // A wrapper failure throws here, before any encryption, and reaches the
                // TicketApiException handler with the DLL's error code.
                String ticket = _wrapper.GetTicket(handle);

                // encrypt information and then encode for transmission
                var retVal = _AESMngr.EncryptAndEncodeData(Encoding.ASCII.GetBytes(ticket), out encodedTicket);
                // Encoding.ASCII turns any character above 127 into '?' before encryption. A
                // non-success return becomes a message-only TicketApiException, so it shares the
                // first catch clause; its ErrorCode comes from that constructor.
                if (retVal != CommonReturnCode.Success)
                {
                    throw new TicketApiException($"EncryptAndEncodeData failed: {retVal.ToStringValue()}");
                }

                getTicketSecureResponse.Token = encodedTicket;
                getTicketSecureResponse.IsSuccess = true;
                Logger.Info("GetTicketSecure success.");
            }
            catch (TicketApiException tae)
            {
                getTicketSecureResponse.Token = String.Empty;
                getTicketSecureResponse.IsSuccess = false;
                getTicketSecureResponse.ErrorDescription = tae.Message;
                getTicketSecureResponse.ErrorCode = tae.ErrorCode;
                Logger.Info($"GetTicketSecure failed.  Error code is: {tae.ErrorCode}.  Error description is: {tae.Message}");
            }
            catch (Exception ex)
            {
                getTicketSecureResponse.Token = String.Empty;
                getTicketSecureResponse.IsSuccess = false;
                getTicketSecureResponse.ErrorDescription = ex.Message;
                getTicketSecureResponse.ErrorCode = TCK_API_ERR_INTERNAL;
                Logger.Info($"GetTicketSecure failed.  Error description is: {ex.Message}");
            }

            return getTicketSecureResponse;
        }

        /// <summary>
        /// Secure form of GetNewTicket. It follows the same steps as GetTicketSecure but starts
        /// with the new-ticket call.
        /// </summary>
        public GetTicketSecureResponse GetNewTicketSecure(uint handle)
        {
            Logger.Info("GetNewTicketSecure()");
            var getNewTicketSecureResponse = new GetTicketSecureResponse();
            try
            {
                var encodedTicket = String.Empty;

                // The native call completes before encryption starts, so an encryption failure
                // afterwards does not undo whatever that call did.
                String ticket = _wrapper.GetNewTicket(handle);

                // Encrypt information and then encode for transmission
                var retVal = _AESMngr.EncryptAndEncodeData(Encoding.ASCII.GetBytes(ticket), out encodedTicket);
                if (retVal != CommonReturnCode.Success)
                {
                    throw new TicketApiException($"EncryptAndEncodeData failed: {retVal.ToStringValue()}");
                }

                getNewTicketSecureResponse.Token = encodedTicket;
                getNewTicketSecureResponse.IsSuccess = true;
                Logger.Info("GetNewTicketSecure success.");
            }
            catch (TicketApiException tae)
            {
                getNewTicketSecureResponse.Token = String.Empty;
                getNewTicketSecureResponse.IsSuccess = false;
                getNewTicketSecureResponse.ErrorDescription = tae.Message;
                getNewTicketSecureResponse.ErrorCode = tae.ErrorCode;
                Logger.Info($"GetNewTicketSecure failed.  Error code is: {tae.ErrorCode}.  Error description is: {tae.Message}");
            }
            catch (Exception ex)
            {
                getNewTicketSecureResponse.Token = String.Empty;
                getNewTicketSecureResponse.IsSuccess = false;
                getNewTicketSecureResponse.ErrorDescription = ex.Message;
                getNewTicketSecureResponse.ErrorCode = TCK_API_ERR_INTERNAL;
                Logger.Info($"GetNewTicketSecure failed.  Error description is: {ex.Message}");
            }

            return getNewTicketSecureResponse;
        }

        /// <summary>
        /// Secure form of GetTicketNoAuth, returning the same response type as the other two secure
        /// calls.
        /// </summary>
        public GetTicketSecureResponse GetTicketNoAuthSecure(uint handle)
        {
            Logger.Info("GetTicketNoAuthSecure()");
            var getTicketNoAuthSecureResponse = new GetTicketSecureResponse();
            try
            {
                var encodedTicket = String.Empty;

                String ticket = _wrapper.GetTicketNoAuth(handle);

                // Encrypt information and then encode for transmission
                var retVal = _AESMngr.EncryptAndEncodeData(Encoding.ASCII.GetBytes(ticket), out encodedTicket);
                if (retVal != CommonReturnCode.Success)
                {
                    throw new TicketApiException($"EncryptAndEncodeData failed: {retVal.ToStringValue()}");
                }

                getTicketNoAuthSecureResponse.Token = encodedTicket;
                getTicketNoAuthSecureResponse.IsSuccess = true;
                Logger.Info("GetTicketNoAuthSecure success.");
            }
            catch (TicketApiException tae)
            {
                getTicketNoAuthSecureResponse.Token = String.Empty;
                getTicketNoAuthSecureResponse.IsSuccess = false;
                getTicketNoAuthSecureResponse.ErrorDescription = tae.Message;
                getTicketNoAuthSecureResponse.ErrorCode = tae.ErrorCode;
                Logger.Info($"GetTicketNoAuthSecure failed.  Error code is: {tae.ErrorCode}.  Error description is: {tae.Message}");
            }
            catch (Exception ex)
            {
                getTicketNoAuthSecureResponse.Token = String.Empty;
                getTicketNoAuthSecureResponse.IsSuccess = false;
                getTicketNoAuthSecureResponse.ErrorDescription = ex.Message;
                getTicketNoAuthSecureResponse.ErrorCode = TCK_API_ERR_INTERNAL;
                Logger.Info($"GetTicketNoAuthSecure failed.  Error description is: {ex.Message}");
            }

            return getTicketNoAuthSecureResponse;
        }

        /// <summary>
        /// Reports the entry assembly's version as a dotted string, for example 1.2.0.0. It takes
        /// no handle and never calls the DLL, so it works before Initialize, and only the general
        /// catch clause is needed.
        /// </summary>
        public GetHubVersionResponse GetHubVersion()
        {
            Logger.Info("GetHubVersion()");
            var getHubVersionResponse = new GetHubVersionResponse();
            try
            {
                // GetEntryAssembly returns null when no managed entry point exists, for example
                // under an unmanaged host. The resulting NullReferenceException is then reported
                // with the internal code.
                string entryAssemblyVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
                getHubVersionResponse.Version = entryAssemblyVersion;
                getHubVersionResponse.IsSuccess = true;
                Logger.Info("GetHubVersion success.");
            }
            catch (Exception ex)
            {
                getHubVersionResponse.Version = String.Empty;
                getHubVersionResponse.IsSuccess = false;
                getHubVersionResponse.ErrorDescription = ex.Message;
                getHubVersionResponse.ErrorCode = TCK_API_ERR_INTERNAL;
                Logger.Info($"GetHubVersion failed.  Error description is: {ex.Message}");
            }

            return getHubVersionResponse;
        }
    }
}
