/*
 * HTTP endpoints limited by filter attributes to local callers: a liveness probe, a report of the
 * trusted domain list used for CORS, and a lookup of the port assigned to the authenticated user.
 * GetPortDetails catches every exception and returns it inside the Response body. A missing user
 * name gets fault code PR30008, and any other unexpected error is wrapped as PR30007.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using VALDEREN.PR.Api.Filters;
using VALDEREN.PR.Api.Helpers;
using VALDEREN.PR.Core;
using VALDEREN.PR.Core.Model;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using NLog;
using VALDEREN.PR.Exceptions;

namespace VALDEREN.PR.Api
{
    /// <summary>
    /// Applies the CORS policy named PRSPolicy to every action; origin checks go through whichever
    /// ICorsService is registered, which is the wildcard one when AddCORSWithWildCardSupport ran
    /// first.
    /// </summary>
    [EnableCors("PRSPolicy")]
    public class PortRedirectionController : Controller
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IPortAllocationRetriever _portAllocationRetriever;
        /// <summary>
        /// Static because a new controller instance is created for each request; it serialises the
        /// building of the domain list across concurrent calls.
        /// </summary>
        private static readonly object ActiveDomainListLock = new();

        public PortRedirectionController(IPortAllocationRetriever portAllocationRetriever, IHttpContextAccessor httpContextAccessor)
        {
            _portAllocationRetriever = portAllocationRetriever ?? throw new ArgumentNullException(nameof(portAllocationRetriever));
            _httpContextAccessor = httpContextAccessor ?? throw new ArgumentNullException(nameof(httpContextAccessor));
        }

        /// <summary>
        /// Test method to receive if the service is up and running.
        /// </summary>
        [HttpGet]
        [Route("PRS/ConnectPRService")]
        [RestrictToLocalhost]

        public HttpResponseMessage ConnectPRService()
        {
            Logger.Info("PRS/ConnectPRService start.");
            Logger.Info("PRS/ConnectPRService end.");
            return new HttpResponseMessage
            {
                Content = new StringContent("Listening..."),
                StatusCode = HttpStatusCode.OK
            };
        }

        /// <summary>
        /// Retrieves the active domain list
        /// </summary>
        [HttpGet]
        [Route("PRS/ActiveDomainList")]
        [RestrictToLocalhost]
        [IsRequestFromElbeMex]
        public TrustedDomain ActiveDomainList()
        {
            TrustedDomain activeDomainList = null;
            try
            {
                Logger.Info("PRS/ActiveDomainList start.");
                lock (ActiveDomainListLock)
                {
                    Logger.Info("ActiveDomainList: acquired lock.");
                    // IsAllowOrigin reports the same resource switch that makes the wildcard CORS
                    // check accept every origin; a non-boolean value throws FormatException, which
                    // is logged and rethrown.
                    activeDomainList = new TrustedDomain
                    {
                        IMApplications = CORSHelper.DomainURLs,
                        IsAllowOrigin = Convert.ToBoolean(Resource.AllowAllOrigin)
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ActiveDomainList method failed due to exception : " + ex.Message + ".");
                throw;
            }
            Logger.Info("PRS/ActiveDomainList: end.");
            return activeDomainList;
        }

        /// <summary>
        /// Retrieves the assigned port number
        /// </summary>
        [HttpGet]
        [Route("PRS/GetPortNumber")]
        [Route("PRS/GetInfo")]
        [RestrictToLocalhost]
        public async Task<Response> GetPortDetails()
        {
            // The response starts empty; on return either PortData or FaultException has been set.
            Response response = new();

            try
            {
                Logger.Info("PRS/GetPortDetails: start.");

                // The name comes from the Windows authentication configured in Program, where
                // anonymous requests are refused.
                string spineUserName = _httpContextAccessor.HttpContext?.User?.Identity?.Name;
                if (string.IsNullOrEmpty(spineUserName))
                {
                    FaultException faultException = new FaultException
                    {
                        Code = "PR30008",
                        Message = ExceptionMessages.PR30008
                    };

                    throw faultException;
                }

                response.PortData = await _portAllocationRetriever.GetCredentialsManagerPortForUser(spineUserName);
            }
            catch (FaultException ex)
            {
                Logger.Info("GetPortDetails: faultexception: " + ex.Message + ".");
                // Known faults, including PR30008 above, are logged as warnings and passed through
                // unchanged.
                WriteFaultException(ex, ref response, isWarning: true);
            }
            catch (Exception ex)
            {
                Logger.Info("GetPortDetails: exception: " + ex.Message + ".");
                // Any other failure, such as one from the port retriever, is wrapped with its
                // message formatted into PR30007; it is logged at Info level and does not go
                // through WriteFaultException.
                FaultException fex = new()
                {
                    Code = "PR30007",
                    Message = string.Format(ExceptionMessages.PR30007, ex.Message)
                };

                response.FaultException = fex;
            }

            Logger.Info("PRS/GetPortDetails: end.");
            return response;
        }

        /// <summary>
        /// Logs the fault's code and message at Warn or Error level, then attaches the fault to the
        /// response.
        /// </summary>
        private void WriteFaultException(FaultException faultException, ref Response response, bool isWarning = false)
        {

            if (isWarning)
            {
                Logger.Warn("Code=" + faultException.Code + " Message=" + faultException.Message);
            }
            else
            {
                Logger.Error("Code=" + faultException.Code + " Message=" + faultException.Message);
            }

            response.FaultException = faultException;
        }
    }
}
