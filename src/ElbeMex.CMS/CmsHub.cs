/*
 * Exposes a SignalR hub whose public methods are the smart card and printer operations a browser
 * client calls: issue, print, cancel, unlock, PIN change, repair, renewal, renewal validation and
 * printer setup. Every public method first checks the caller's Origin header, then marks an
 * operation as in progress in a shared static map. It resolves a callback wrapper and an operation
 * handler from the global dependency resolver, attaches this hub to the wrapper and the wrapper to
 * the handler, and then runs the handler, with most methods first storing the request in
 * CentralData. Exceptions raised inside each method's try block become failed DataResponse values
 * instead of propagating. Most methods push the outcome to the calling connection through an
 * internal update method and then clear the in-progress flag.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using ElbeMex.CMS.Handlers;
using ElbeMex.CMS.Utility;
using NLog;
using ExternalServices.Model;
using Types = ExternalServices.Model.Types;
using ExternalServices.Model.Exceptions;
using ExternalServices.Model.Requests;
using ExternalServices.Model.Responses;
using ExternalServices.Utility;
using Newtonsoft.Json;
using System.Collections.Generic;
using ExternalServices.Model.Constants;

namespace ElbeMex.CMS
{
    /// <summary>
    /// SignalR builds a new hub instance for each client invocation, so per-call state lives in
    /// locals and anything that must outlast a call sits in the static dictionaries below.
    /// </summary>
    public class CmsHub : Hub
    {
        /// <summary>
        /// Static, so one map is shared by every hub instance and every connection in the process;
        /// ConcurrentDictionary lets overlapping hub calls use it without extra locking.
        /// </summary>
        internal static ConcurrentDictionary<string, string> PrinterStateData = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Holds the single key "retryAllowed", which HandleRetry reads. A missing key counts as
        /// allowed, and HandleRetry writes true on every non-retry call, so a retry is refused only
        /// when some other code has stored false since the last first attempt.
        /// </summary>
        internal static ConcurrentDictionary<string, bool> RetryStateData = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Public so code outside the hub can see whether an operation is running. Each public
        /// operation writes true under "operationInProgress" after its origin check and writes
        /// false just before returning; the key is one process-wide value, not one per connection.
        /// </summary>
        public static ConcurrentDictionary<string, bool> InProgressStateData = new ConcurrentDictionary<string, bool>();

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Taken from GlobalHost when the hub instance is built; each operation resolves its
        /// callback wrapper and handler from it at call time instead of keeping them on the hub.
        /// </summary>
        private readonly IDependencyResolver resolver = GlobalHost.DependencyResolver;

        /// <summary>
        /// Sends a status only to the connection that made the current call, not to other clients.
        /// A null status is dropped silently, which matters because the finally blocks pass
        /// response?.Data and Data can be null. The status value is sent as its ToString text.
        /// </summary>
        internal void ClientUpdate(CmsProcessStatus status)
        {
            if (status == null)
            {
                return;
            }

            Logger.Debug($"CmsHub ClientUpdate.  status.Stage: {status.Stage}, status.Status: {status.Status}, status.Message: {status.Message}, status.SubjectCardSerialNo: {status.SubjectCardSerialNo}");
            // The callback name is looked up dynamically by SignalR and must match the name the
            // browser registered exactly, or the call reaches no handler.
            Clients.Caller.SmartCardIntrAppletStatusResponce(status.Stage, status.Status.ToString(), status.Message, status.SubjectCardSerialNo);
        }

        /// <summary>
        /// Serialises the list with Json.NET before sending, so the client receives one string such
        /// as ["P1","P2"] and must parse it itself; a null list arrives as the string null.
        /// </summary>
        internal void PrinterListUpdate(List<string> printerList)
        {
            var printers = JsonConvert.SerializeObject(printerList);
            Clients.Caller.ReceivePrintersList(printers);
        }

        /// <summary>
        /// These one-line methods each forward a single message string to a differently named
        /// callback on the caller. Being internal, they are not client-callable hub methods, since
        /// SignalR exposes only public ones.
        /// </summary>
        internal void SetPrinterDetailsUpdate(string message) => Clients.Caller.SetPrinterDetailsResponse(message);

        internal void SetPrinterDetailsForIssueAndPrintUpdate(string message) => Clients.Caller.SetPrinterDetailsForIssueAndPrintResponse(message);

        internal void FeedSmartCardInPrinterUpdate(string message) => Clients.Caller.FeedSmartCardInPrinterResponse(message);

        internal void SubjectCardDetailsUpdate(string message) => Clients.Caller.SubjectSmartCardDetailsFromCardResponse(message);

        internal void SubjectCardDataForManageSmartcard(string message) => Clients.Caller.SubjectSmartCardDetailsResponseManageSmartcard(message);

        /// <summary>
        /// Works like ClientUpdate for the self-service flows but adds the certificate as a fifth
        /// argument. It has no null guard, so status must not be null here.
        /// </summary>
        internal void SelfServiceClientUpdate(CmsProcessStatus status, string certificate)
        {
            Logger.Debug($"CmsHub SelfServiceClientUpdate.  status.Stage: {status.Stage}, status.Status: {status.Status}, status.Message: {status.Message}, status.SubjectCardSerialNo: {status.SubjectCardSerialNo}");
            // Callers pass an empty string as the certificate when they have none to send.
            Clients.Caller.SelfServiceAppletStatusResponse(status.Stage, status.Status.ToString(), status.Message, status.SubjectCardSerialNo, certificate);
        }

        internal void ValidateForRenewUpdate(string message) => Clients.Caller.ValidateForRenewResponse(message);

        /// <summary>
        /// Builds a Uri from the Origin header of the current call and asks
        /// CmsHubCorsPolicyProvider whether that origin is allowed. A missing or malformed header
        /// makes the Uri constructor throw, and a refused origin throws a plain Exception. Either
        /// way the caller's catch-all branch turns it into that operation's generic error response,
        /// and no handler runs. Every public operation calls this inside its try block before it
        /// marks itself in progress.
        /// </summary>
        private void CheckAccessAllowedToCMSHub()
        {
            var corsPolicyProvider = new CmsHubCorsPolicyProvider();
            var callingUri = new Uri(Context.Headers["Origin"]);

            if (!corsPolicyProvider.IsAllowedOrigin(callingUri))
            {
                throw new Exception("Access is not allowed to the CMS hub.");
            }
        }

        /// <summary>
        /// Returns the User-Agent header, or "NA" when the header is missing or empty or when
        /// reading the headers throws. It never returns null or empty, so the server-side log
        /// always receives a value.
        /// </summary>
        private string GetUserAgentString()
        {
            string userAgentString;

            try
            {
                // The catch below covers a header collection that cannot be read on this call; the
                // error is logged at Info level and the call carries on.
                userAgentString = Context.Headers["User-Agent"];
                if (string.IsNullOrEmpty(userAgentString))
                {
                    userAgentString = "NA";
                }
            }
            catch (Exception e)
            {
                Logger.Info("Failed to get user agent string.  Exception message is: " + e.Message);
                userAgentString = "NA";
            }
            return userAgentString;
        }

        /// <summary>
        /// retryFlag tells whether the client marks this call as a retry, and selfOperation chooses
        /// the error text. A first attempt (flag false) resets retryAllowed to true. A retry
        /// proceeds when retryAllowed is missing or true and is rejected with a CmsProcessException
        /// when it is false. That exception is thrown inside the caller's try, so it becomes a
        /// failed response before HandleRequest ever runs.
        /// </summary>
        private void HandleRetry (bool retryFlag, bool selfOperation)
        {
            if (retryFlag)
            {
                // TryGetValue fails when the key was never written, and the || treats that case as
                // allowed, so a retry that arrives before any first attempt still goes ahead.
                if (!RetryStateData.TryGetValue("retryAllowed", out bool retryAllowed) || retryAllowed)
                {
                    Logger.Info("This is a retry attempt at this operation.  The retry attempt is allowed to proceed.");
                }
                else
                {
                    Logger.Info("Retry attempted after operation failed at a point where retry is no longer allowed.");
                    string message = string.Empty;
                    // Self-service callers pass true and get ERR5047, while RA-side callers pass
                    // false and get ERR5046. Of the callers in this class, only RenewSelfService
                    // passes true.
                    if (selfOperation)
                    {
                        message = ConstantStrings.ERR5047_MESSAGE;
                    }
                    else
                    {
                        message = ConstantStrings.ERR5046_MESSAGE;
                    }
                    // The stage is INITIATING_SMARTCARD whichever operation is being retried.
                    throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, Types.StatusType.ERROR, message));
                }
            }
            else
            {
                // AddOrUpdate with a constant lambda stores true whether or not the key already
                // exists, so the next retry is let through unless something writes false in
                // between.
                RetryStateData.AddOrUpdate("retryAllowed", true, (key, oldValue) => true);
            }
        }

        /// <summary>
        /// Issues a card without printing and leaves request.LifeCycleId as the client sent it.
        /// Locals are declared before the try so the finally block can reach them even when setup
        /// fails; the ?. calls there skip cleanup and logging when no handler was resolved. The
        /// stopwatch starts first so the logged duration covers the whole call, and
        /// CentralData.Request and the wrapper are set before HandleRetry and HandleRequest run.
        /// </summary>
        public DataResponse<CmsProcessStatus> IssueSmartcard(CmsOperationRequest request)
        {
            ICallbackWrapper callbackWrapper = null;
            IssueHandler handler = null;
            Stopwatch operationStopWatch = null;
            Logger.Info("Issuance Starting");
            var response = new DataResponse<CmsProcessStatus>();

            try
            {
                operationStopWatch = Stopwatch.StartNew();
                CheckAccessAllowedToCMSHub();

                // Set only after the origin check passes. The clear near the end still runs when
                // that check fails, because both catch blocks absorb the exception.
                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                handler = resolver.Resolve<IssueHandler>();
                // The flag is cleared before the handler runs, and this hub then calls
                // LogMessageServerSide itself in the finally block, passing the timing, the
                // response and the user agent.
                handler.LogServerSideMessage = false;
                // The handler is not given the request directly, so this static slot must be
                // filled before HandleRetry and HandleRequest run.
                CentralData.CentralData.Request = request;
                // Attach gives this hub instance to the wrapper, and the wrapper then goes to the
                // handler, so status reports raised during the handler's work can reach the
                // calling client through this hub.
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);
                /*
                 * Turn the incoming retry flag into a boolean to avoid language issues.
                 */
                var retryFlag = request.RetryFlag == ConstantStrings.TRUE ? true : false;

                /*
                 * Next handle the retry logic
                 */
                HandleRetry(retryFlag, false);

                // Reached only if HandleRetry did not throw. RetryFlag is compared with
                // ConstantStrings.TRUE by exact string equality, so any other value, null
                // included, counts as a first attempt.
                response = handler.HandleRequest();
            }
            catch (CmsProcessException e)
            {
                Logger.Warn("Exception at top level in CMS Hub - IssueSmartcard.");
                // A process exception already carries a status fit for the client, so that status
                // is passed on unchanged with success set to false.
                response = ResponseBuilder.GetResponse(false, e.CmsProcessStatus, 0, "");
            }
            catch (Exception e)
            {
                Logger.Error($"Unexpected Exception at top level in CMS Hub - IssueSmartcard. Error message: {e.Message}");
                // Any other exception is reported with a fixed stage and the generic ERR5022 text,
                // so details from e.Message reach only the log.
                var statusObject = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, Types.StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            finally
            {
                // Runs on success and on failure, so the client receives a final status whenever
                // Data is non-null; if HandleRequest returned null, response?.Data is null and
                // ClientUpdate does nothing.
                ClientUpdate(response?.Data);
                // Cleanup comes before the server-side log entry, and both are skipped while
                // handler is still null.
                handler?.Cleanup();
                handler?.LogMessageServerSide(Types.OperationType.ISSUE, operationStopWatch, response, GetUserAgentString());
            }

            Logger.Info("Issuance Finishing");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Issues a card and prints it in one flow. LifeCycleId is forced to ISSUE before the try
        /// block, so the value holds even when the call fails early. Unlike IssueSmartcard, this
        /// method calls SetupForRequest and can eject the card in finally, guarded by
        /// requiredEjectCard.
        /// </summary>
        public DataResponse<CmsProcessStatus> IssueAndPrintSmartcard (CmsOperationRequest request)
        {
            // Starts false, so a failure in the origin check, handler resolution, the retry check
            // or SetupForRequest leaves it false and the finally block makes no eject attempt.
            var requiredEjectCard = false;
            ICallbackWrapper callbackWrapper = null;
            IssueAndPrintHandler handler = null; 
            Stopwatch operationStopWatch = null;
            Logger.Info("IssueAndPrintSmartcard now starting.");
            request.LifeCycleId = LifeCycleIds.ISSUE;
            var response = new DataResponse<CmsProcessStatus>();

            try
            {
                operationStopWatch = Stopwatch.StartNew();
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                handler = resolver.Resolve<IssueAndPrintHandler>();
                handler.LogServerSideMessage = false;
                CentralData.CentralData.Request = request;
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);
                /*
                 * Turn the incoming retry flag into a boolean to avoid language issues.
                 */
                var retryFlag = request.RetryFlag == ConstantStrings.TRUE ? true : false;

                /*
                 * Next handle the retry logic
                 */
                HandleRetry(retryFlag, false);

                // Prepares the handler before the card stage begins; an exception here is caught
                // below while requiredEjectCard is still false.
                handler.SetupForRequest();

                /*
                 * Flag that an eject card is required.  Eject cannot be placed in the
                 * finally block as if the process rejected as not running a physical
                 * printer, an exception is generated in the eject process causing the
                 * handler to return the wrong error
                 */
                requiredEjectCard = true;
                // If HandleRequest throws, the next assignment is skipped and requiredEjectCard
                // stays true, so the finally block ejects the card after the failure status has
                // been sent.
                response = handler.HandleRequest();
                /*
                 * Now that we have sucessfuly issued a card and printed it, there is no
                 * longer a need to eject the card from the printer.
                 */
                requiredEjectCard = false;
            }
            catch (CmsProcessException e)
            {
                Logger.Warn("Exception at top level in CMS Hub - IssueAndPrintSmartcard.");
                response = ResponseBuilder.GetResponse(false, e.CmsProcessStatus, 0, "");
            }
            catch (Exception e)
            {
                Logger.Error($"Exception at top level in CMS Hub - IssueAndPrintSmartcard. Error message: {e.Message}");
                var statusObject = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, Types.StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            finally
            {
                // The status goes to the client first; the eject then runs only while the flag is
                // still true, followed by cleanup and the ISSUEANDPRINT log entry.
                ClientUpdate(response?.Data);
                if (requiredEjectCard)
                {
                    handler?.EjectCardFromPrinter();
                }
                handler?.Cleanup();
                handler?.LogMessageServerSide(Types.OperationType.ISSUEANDPRINT, operationStopWatch, response, GetUserAgentString());
            }
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Prints a card that was already issued, under the PRINTONLY lifecycle. Here
        /// requiredEjectCard starts true, so any failure after the handler is resolved leads to an
        /// eject attempt in finally. There is no retry check and no SetupForRequest call in this
        /// flow.
        /// </summary>
        public DataResponse<CmsProcessStatus> PrintIssuedSmartcard (CmsOperationRequest request)
        {
            var requiredEjectCard = true;
            ICallbackWrapper callbackWrapper = null;
            PrintOnlyHandler handler = null;
            Stopwatch operationStopWatch = null;
            // Set before the try, so the lifecycle holds on every path and is stored with the
            // request in CentralData below.
            request.LifeCycleId = LifeCycleIds.PRINTONLY;
            Logger.Info("PrintIssuedSmartcard now starting.");
            var response = new DataResponse<CmsProcessStatus>();

            try
            {
                operationStopWatch = Stopwatch.StartNew();
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                handler = resolver.Resolve<PrintOnlyHandler>();
                handler.LogServerSideMessage = false;
                CentralData.CentralData.Request = request;
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);

                // Only a normal return clears the eject flag; a thrown exception leaves it true.
                response = handler.HandleRequest();
                /*
                 * Now that we have sucessfuly printed a card, we no longer need to
                 * eject the card from the printer.
                 */
                requiredEjectCard = false;

            }
            catch (CmsProcessException e)
            {
                Logger.Warn("Exception at top level in CMS Hub - PrintIssuedSmartcard.");
                response = ResponseBuilder.GetResponse(false, e.CmsProcessStatus, 0, "");
            }
            catch (Exception e)
            {
                Logger.Error($"Exception at top level in CMS Hub - PrintIssuedSmartcard. Error message: {e.Message}");
                var statusObject = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, Types.StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            finally
            {
                ClientUpdate(response?.Data);
                if (requiredEjectCard)
                {
                    handler?.EjectCardFromPrinter();
                }
                handler?.Cleanup();
                handler?.LogMessageServerSide(Types.OperationType.PRINTONLY, operationStopWatch, response, GetUserAgentString());
            }
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Fetches subject details for the RA named by raUuid and sends them as one message string
        /// to SubjectSmartCardDetailsFromCardResponse. The returned DataResponse starts as a
        /// success and is marked failed only in the catch blocks. The message becomes ERR5022
        /// whenever it ends up empty, for example when a CmsProcessException carries no message.
        /// </summary>
        public DataResponse<CmsProcessStatus> GetSubjectCardDetails (string raUuid)
        {
            Logger.Info("GetSubjectCardDetails now starting.");
            var statusResponse = new DataResponse<CmsProcessStatus> { IsSuccess = true };
            /*
             * Declare the response message now to avoid issues when returning it.
             */
            var responseMessage = string.Empty;

            ICallbackWrapper callbackWrapper = null;

            try
            {
                CheckAccessAllowedToCMSHub();

                // Marked in progress after the origin check; the clear near the end runs on every
                // path, because both catch blocks absorb their exceptions.
                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);

                /*
                 * The main CmsOperationRequest does not have anything other than the
                 * RA UUID set as this operation only needs the RA UUID as a request.
                 */
                var request = new CmsOperationRequest() { UserUuid = raUuid };
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                var handler = resolver.Resolve<GetSubjectSmartcardDetailsHandler>();
                CentralData.CentralData.Request = request;
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);
                // On success statusResponse is replaced by the handler's object, so its IsSuccess
                // comes from the handler; the pre-built object is returned only if the handler
                // throws.
                statusResponse = handler.HandleRequest();
                // Data must be non-null here; a null Data throws, lands in the generic catch and
                // yields ERR5022 with IsSuccess false.
                responseMessage = statusResponse.Data.Message;
            }
            catch (CmsProcessException e)
            {

                Logger.Warn("Exception at top level in CMS Hub - GetSubjectCardDetails.");
                // Only the message is kept from the process status, because this callback takes a
                // single string and drops stage and status.
                responseMessage = e.CmsProcessStatus.Message;
                statusResponse.IsSuccess = false;
            }
            catch (Exception e)
            {
                Logger.Error($"Exception at top level in CMS Hub - GetSubjectCardDetails. Error message: {e.Message}");
                responseMessage = ConstantStrings.ERR5022_MESSAGE;
                statusResponse.IsSuccess = false;
            }

            /*
             * In the event that for some unexpected reason the responsemessage
             * is an empty string, we change that message to be a generic error
             * message rather than risk returning an empty string to the client.
             */
            if (string.IsNullOrEmpty(responseMessage))
            {
                responseMessage = ConstantStrings.ERR5022_MESSAGE;
            }

            Logger.Info($"Message about to be sent back to the javascript callback is: {responseMessage}");
            // Sent outside any finally block, but every exception from the try is caught above, so
            // the client gets a message on each path that reaches this point.
            SubjectCardDetailsUpdate(responseMessage);

            Logger.Info("GetSubjectCardDetails now ending.");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return statusResponse;
        }

        /// <summary>
        /// Follows the same flow as GetSubjectCardDetails, but it takes a full request from the
        /// client, runs ManageCardHandler and replies through
        /// SubjectSmartCardDetailsResponseManageSmartcard, again falling back to ERR5022 for an
        /// empty message.
        /// </summary>
        public DataResponse<CmsProcessStatus> GetSubjectDataForManageSmartcard(CmsOperationRequest request)
        {
            Logger.Info("GetSubjectDataForManageSmartcard now starting.");
            var statusResponse = new DataResponse<CmsProcessStatus> { IsSuccess = true };
            /*
             * Declare the response message now to avoid issues when returning it.
             */
            var responseMessage = string.Empty;

            ICallbackWrapper callbackWrapper = null;

            try
            {
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();


                var handler = resolver.Resolve<ManageCardHandler>();
                CentralData.CentralData.Request = request;
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);
                statusResponse = handler.HandleRequest();
                // As in GetSubjectCardDetails, a null Data here is caught as a generic error.
                responseMessage = statusResponse.Data.Message;
            }
            catch (CmsProcessException e)
            {

                Logger.Warn("Exception at top level in CMS Hub - GetSubjectDataForManageSmartcard.");
                responseMessage = e.CmsProcessStatus.Message;
                statusResponse.IsSuccess = false;
            }
            catch (Exception e)
            {
                Logger.Error($"Exception at top level in CMS Hub - GetSubjectDataForManageSmartcard. Error message: {e.Message}");
                responseMessage = ConstantStrings.ERR5022_MESSAGE;
                statusResponse.IsSuccess = false;
            }

            /*
             * In the event that for some unexpected reason the responsemessage
             * is an empty string, we change that message to be a generic error
             * message rather than risk returning an empty string to the client.
             */
            if (string.IsNullOrEmpty(responseMessage))
            {
                responseMessage = ConstantStrings.ERR5022_MESSAGE;
            }

            Logger.Info($"Message about to be sent back to the javascript callback is: {responseMessage}");
            SubjectCardDataForManageSmartcard(responseMessage);

            Logger.Info("GetSubjectDataForManageSmartcard now ending.");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return statusResponse;
        }

        /// <summary>
        /// Runs the printer-list handler synchronously and stores no request in CentralData. On
        /// success this method sends nothing to the client itself and returns only the handler's
        /// response. There is no separate CmsProcessException branch, so process errors also become
        /// the generic ERR5022 status.
        /// </summary>
        public DataResponse<CmsProcessStatus> GetPrinterListAsync()
        {
            ICallbackWrapper callbackWrapper = null;
            Logger.Info("GetPrinterListAsync now starting.");

            var response = new DataResponse<CmsProcessStatus>();

            try
            {
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                var handler = resolver.Resolve<GetPrinterListHandler>();
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);
                response = handler.HandleRequest();
            }
            catch (Exception e)
            {
                Logger.Error($"Exception at top level in CMS Hub - GetPrinterListAsync. Error message: {e.Message}");
                var statusObject = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, Types.StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
                // This push sits inside the catch, so from this method it happens only on failure.
                ClientUpdate(response.Data);
            }

            Logger.Info("GetPrinterListAsync now ending.");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Selects the printer named by printerName through SetPrinterDetailsHandler, whose Handle
        /// method returns the reply text directly. The returned DataResponse carries only IsSuccess
        /// and sets no Data; the message reaches the client through SetPrinterDetailsResponse.
        /// Every exception, process exceptions included, maps to ERR5014.
        /// </summary>
        public DataResponse<CmsProcessStatus> SetPrinterDetails(string printerName)
        {
            ICallbackWrapper callbackWrapper = null;
            Logger.Info("SetPrinterDetails now starting.");

            var statusResponse = new DataResponse<CmsProcessStatus> { IsSuccess = true };
            /*
             * Declare the response message now to avoid issues when returning it.
             */
            var responseMessage = string.Empty;

            try
            {
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                var handler = resolver.Resolve<SetPrinterDetailsHandler>();
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);
                // The handler's string is sent as returned; this method has no empty-message
                // fallback like the subject-details methods.
                responseMessage = handler.Handle(printerName);
            }

            catch (Exception e)
            {
                /*
                 * if a non-process exception is caught here, just log it as we need to
                 * return a generic error message to the browser.
                 */
                Logger.Error($"Exception at top level in CMS Hub - SetPrinterDetails. Error message: {e.Message}");
                responseMessage = ConstantStrings.ERR5014_MESSAGE;
                statusResponse.IsSuccess = false;
            }

            Logger.Info($"Message about to be sent back to the javascript callback is: {responseMessage}");
            SetPrinterDetailsUpdate(responseMessage);

            Logger.Info("SetPrinterDetails now ending.");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return statusResponse;
        }

        /// <summary>
        /// Uses the same handler and error text as SetPrinterDetails; it differs only in the client
        /// callback it answers on, SetPrinterDetailsForIssueAndPrintResponse.
        /// </summary>
        public DataResponse<CmsProcessStatus> SetPrinterDetailsForIssueAndPrint(string printerName)
        {
            ICallbackWrapper callbackWrapper = null;
            Logger.Info("SetPrinterDetailsForIssueAndPrint now starting.");

            var statusResponse = new DataResponse<CmsProcessStatus> { IsSuccess = true };
            /*
             * Declare the response message now to avoid issues when returning it.
             */
            var responseMessage = string.Empty;

            try
            {
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                var handler = resolver.Resolve<SetPrinterDetailsHandler>();
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);
                responseMessage = handler.Handle(printerName);

                Logger.Info("SetPrinterDetailsForIssueAndPrint now ending.");

            }
            catch (Exception e)
            {
                /*
                 * if a non-process exception is caught here, just log it as we need to
                 * return a generic error message to the browser.
                 */
                Logger.Error($"Exception at top level in CMS Hub - SetPrinterDetailsForIssueAndPrint. Error message: {e.Message}");
                responseMessage = ConstantStrings.ERR5014_MESSAGE;
                statusResponse.IsSuccess = false;
            }

            Logger.Info($"Message about to be sent back to the javascript callback is: {responseMessage}");
            SetPrinterDetailsForIssueAndPrintUpdate(responseMessage);

            Logger.Info("SetPrinterDetailsForIssueAndPrint now ending.");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return statusResponse;
        }

        /// <summary>
        /// Feeds a card into the printer through FeedSmartcardHandler. The finally block sends
        /// FeedSmartCardInPrinterResponse on every path: the handler's message on success, and
        /// ERR5000 for any exception. The text of a process exception is logged but not forwarded.
        /// </summary>
        public DataResponse<CmsProcessStatus> FeedSmartcardInPrinter()
        {
            ICallbackWrapper callbackWrapper = null;
            Logger.Info("FeedSmartcardInPrinter now starting.");
            var statusResponse = new DataResponse<CmsProcessStatus> { IsSuccess = true };
            var responseMessage = string.Empty;

            try
            {

                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                var handler = resolver.Resolve<FeedSmartcardHandler>();
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);

                statusResponse = handler.HandleRequest();
                // A null Data throws here and is caught as a generic error, which gives ERR5000
                // and sets IsSuccess false on the handler's response object.
                responseMessage = statusResponse.Data.Message;
            }
            catch (CmsProcessException e)
            {
                Logger.Warn($"Exception at top level in CMS Hub - EjectCard.  Error message: {e.Message}");
                statusResponse.IsSuccess = false;
                responseMessage = ConstantStrings.ERR5000_MESSAGE;
            }
            catch (Exception e)
            {
                Logger.Error($"Exception at top level in CMS Hub - EjectCard. Error message: {e.Message}");
                statusResponse.IsSuccess = false;
                responseMessage = ConstantStrings.ERR5000_MESSAGE;
            }
            finally
            {
                Logger.Info($"FeedSmartcardInPrinter: about to send the status update with message: {responseMessage}");
                FeedSmartCardInPrinterUpdate(responseMessage);
            }

            Logger.Info("FeedSmartcardInPrinter now ending.");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return statusResponse;
        }

        /// <summary>
        /// Client-callable eject that pushes nothing to the client, so its outcome is only the
        /// returned DataResponse. A failure gives a failed response carrying the process status or
        /// ERR5022, and Cleanup runs in finally whenever a handler was resolved. It is separate
        /// from the handler-level EjectCardFromPrinter used in the print flows.
        /// </summary>
        public DataResponse<CmsProcessStatus> EjectCardFromPrinter()
        {
            ICallbackWrapper callbackWrapper = null;
            EjectCardHandler handler = null;
            Logger.Info("EjectCardFromPrinter now starting.");

            var response = new DataResponse<CmsProcessStatus>();

            try
            {
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                handler = resolver.Resolve<EjectCardHandler>();
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);

                // The handler's response is returned unchanged; unlike the issue flows, no status
                // push follows.
                response = handler.HandleRequest();
            }
            catch (CmsProcessException e)
            {
                Logger.Warn("Exception at top level in CMS Hub - EjectCard.");
                response = ResponseBuilder.GetResponse(false, e.CmsProcessStatus, 0, "");
            }
            catch (Exception e)
            {
                Logger.Error($"Exception at top level in CMS Hub - EjectCard. Error message: {e.Message}");
                var statusObject = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, Types.StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            finally
            {
                handler?.Cleanup();
            }

            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Cancels a card through CancelHandler using the same steps as IssueSmartcard: it is
        /// timed, retry-checked with the RA error text, and in finally it pushes the status, cleans
        /// up the handler and logs under OperationType.CANCEL.
        /// </summary>
        public DataResponse<CmsProcessStatus> CancelSmartcard (CmsOperationRequest request)
        {
            ICallbackWrapper callbackWrapper = null;
            CancelHandler handler = null;
            Stopwatch operationStopWatch = null;
            Logger.Info("Cancel Smartcard Now Starting");
            var response = new DataResponse<CmsProcessStatus>();

            try
            {
                operationStopWatch = Stopwatch.StartNew();
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                handler = resolver.Resolve<CancelHandler>();
                handler.LogServerSideMessage = false;
                CentralData.CentralData.Request = request;
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);
                /*
                 * Turn the incoming retry flag into a boolean to avoid language issues.
                 */
                var retryFlag = request.RetryFlag == ConstantStrings.TRUE ? true : false;

                /*
                 * Next handle the retry logic
                 */
                HandleRetry(retryFlag, false);

                response = handler.HandleRequest();
            }
            catch (CmsProcessException e)
            {
                Logger.Warn("Exception at top level in CMS Hub - CancelSmartcard.");
                response = ResponseBuilder.GetResponse(false, e.CmsProcessStatus, 0, "");
            }
            catch (Exception e)
            {
                Logger.Error($"Unexpected Exception at top level in CMS Hub - CancelSmartcard. Error message: {e.Message}");
                var statusObject = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, Types.StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            finally
            {
                ClientUpdate(response?.Data);
                handler?.Cleanup();
                handler?.LogMessageServerSide(Types.OperationType.CANCEL, operationStopWatch, response, GetUserAgentString());
            }
            Logger.Info("Cancel Smartcard now Finishing");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Verifies a PIN in self-service mode. It is not timed, not logged server side and not
        /// retry-checked. Unexpected errors are reported at the VERIFY_SMARTCARDPIN stage, and the
        /// result goes out through ClientUpdate rather than the self-service callback.
        /// </summary>
        public DataResponse<CmsProcessStatus> SelfServiceVerifyPin (CmsOperationRequest request)
        {
            ICallbackWrapper callbackWrapper = null;
            SelfServiceVerifyPinHandler handler = null;
            Logger.Info("SelfServiceVerifyPin now starting.");
            // Starts with IsSuccess true, but every path reassigns response before it is returned.
            var response = new DataResponse<CmsProcessStatus>() { IsSuccess = true };

            try
            {
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                handler = resolver.Resolve<SelfServiceVerifyPinHandler>();
                CentralData.CentralData.Request = request;
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);
                response = handler.HandleRequest();
            }
            catch (CmsProcessException e)
            {
                Logger.Warn("Exception at top level in CMS Hub - SelfServiceVerifyPin.");
                response = ResponseBuilder.GetResponse(false, e.CmsProcessStatus, 0, "");
            }
            catch (Exception e)
            {
                Logger.Error($"Unexpected Exception at top level in CMS Hub - SelfServiceVerifyPin. Error message: {e.Message}");
                var statusObject = new CmsProcessStatus(ConstantStrings.VERIFY_SMARTCARDPIN, Types.StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            finally
            {
                ClientUpdate(response?.Data);
                handler?.Cleanup();
            }
            Logger.Info("SelfServiceVerifyPin now ending.");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Reads the serial number and certificate of the inserted card without calling
        /// HandleRequest; SetupForRequest is called before GetSerialNumber and GetCertificate. The
        /// serial number goes into the success status, and the certificate travels beside it
        /// through SelfServiceClientUpdate. No request is stored in CentralData for this call.
        /// </summary>
        public DataResponse<CmsProcessStatus> SelfServiceGetSerialNumber()
        {
            ICallbackWrapper callbackWrapper = null;
            Logger.Info("SelfServiceGetSerialNumber now starting.");
            /*
             * Declare the response here to avoid issues with returning it.
             */
            var response = new DataResponse<CmsProcessStatus>() { IsSuccess = true };
            // Both start empty, so a failure before they are read sends an empty certificate, and
            // a status without a serial number, to the client.
            var serialNumber = string.Empty;
            var certificate = string.Empty;

            try
            {
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                var serialNumberHandler = resolver.Resolve<SelfServiceGetSerialNumberHandler>();
                callbackWrapper.Attach(this);
                serialNumberHandler.AttachCallbackWrapper(callbackWrapper);

                serialNumberHandler.SetupForRequest();
                serialNumber = serialNumberHandler.GetSerialNumber();


                certificate = serialNumberHandler.GetCertificate();
                // The success message text is fixed here, and the serial number travels in the
                // status's last field.
                var statusObject = new CmsProcessStatus(ConstantStrings.UNLOCK_SMART_CARD, Types.StatusType.SUCCESS, "Serial Number Retrieved Successfully", serialNumber);

                response = ResponseBuilder.GetResponse(true, statusObject, 0, "");
            }
            catch (CmsProcessException e)
            {
                Logger.Warn($"Exception at top level in CMS Hub - SelfServiceGetSerialNumber.  Message is: {e.CmsProcessStatus.Message}");
                var tempStage = e.CmsProcessStatus.Stage;
                var tempStatus = e.CmsProcessStatus.Status;
                // The process message is passed through SelfServiceMessageTranslator before it
                // reaches a self-service user, while the stage and status from the exception are
                // kept.
                var tempMessage = SelfServiceMessageTranslator.TranslateMessage(e.CmsProcessStatus.Message);
                var statusObject = new CmsProcessStatus(tempStage, tempStatus, tempMessage);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            catch (Exception e)
            {
                Logger.Error($"Exception at top level in CMS Hub - SelfServiceGetSerialNumber. Error message: {e.Message}");
                // Unexpected errors use the GET_SERIALNUMBER stage and ERR1002, as the other
                // self-service unlock path does, rather than ERR5022.
                var statusObject = new CmsProcessStatus(ConstantStrings.GET_SERIALNUMBER, Types.StatusType.ERROR, ConstantStrings.ERR1002);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            Logger.Info("Message is about to be sent back to the javascript callback");
            // Called after the try, so it runs on every path; response is assigned on each path,
            // and the ?. is only a guard.
            SelfServiceClientUpdate(response?.Data, certificate);

            Logger.Info("SelfServiceGetSerialNumber now ending.");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Unblocks a PIN in self-service mode under a lifecycle fixed before the try. Process
        /// errors have their message translated as in SelfServiceGetSerialNumber, and other errors
        /// use UNBLOCK_SELFSERVICEPIN with ERR1002. The result goes out through
        /// SelfServiceClientUpdate with an empty certificate, and the server-side log call comes
        /// after the try instead of inside a finally block.
        /// </summary>
        public DataResponse<CmsProcessStatus> SelfServiceUnlock(CmsOperationRequest request)
        {
            Stopwatch operationStopWatch = null;
            ICallbackWrapper callbackWrapper = null;
            SelfServiceUnlockHandler handler = null;
            Logger.Info("SelfServiceUnlock now starting.");
            /*
             * SelfService Unlock is hard coded to lifecycle 3100.  It is unnecessary 
             * to have this in the config file as it can't be changed.
             */
            request.LifeCycleId = LifeCycleIds.SELFSERVICEUNLOCK;
            var response = new DataResponse<CmsProcessStatus>() { IsSuccess = true };

            try
            {
                operationStopWatch = Stopwatch.StartNew();
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                handler = resolver.Resolve<SelfServiceUnlockHandler>();
                handler.LogServerSideMessage = false;
                CentralData.CentralData.Request = request;
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);
                // On success the handler's response replaces the pre-built one and is passed on
                // unchanged.
                response = handler.HandleRequest();
            }
            catch (CmsProcessException e)
            {
                Logger.Warn($"Exception at top level in CMS Hub - SelfServiceGetSerialNumber.  Message is: {e.CmsProcessStatus.Message}");
                var tempStage = e.CmsProcessStatus.Stage;
                var tempStatus = e.CmsProcessStatus.Status;
                var tempMessage = SelfServiceMessageTranslator.TranslateMessage(e.CmsProcessStatus.Message);
                var statusObject = new CmsProcessStatus(tempStage, tempStatus, tempMessage);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            catch (Exception e)
            {
                Logger.Error($"Exception at top level in CMS Hub - SelfServiceUnlock. Error message: {e.Message}");
                var statusObject = new CmsProcessStatus(ConstantStrings.UNBLOCK_SELFSERVICEPIN, Types.StatusType.ERROR, ConstantStrings.ERR1002);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }

            /*
             * We need to send a response back to the client so that
             * it knows that a process has finished.  It doesn't need 
             * the certificate but the software has been setup to have
             * one.  This value goes no where on the client.
             */
            Logger.Info("Message is about to be sent back to the javascript callback");
            var certificate = string.Empty;
            SelfServiceClientUpdate(response?.Data, certificate);

            // Runs only when a handler was resolved; by then operationStopWatch has already
            // started, because it is created first in the try.
            handler?.LogMessageServerSide(Types.OperationType.SELFUNLOCK, operationStopWatch, response, GetUserAgentString());
            Logger.Info("SelfServiceGetUnlock now ending.");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Unblocks a PIN from the RA side under the RAUNLOCK lifecycle, with no retry check.
        /// Process exceptions are rebuilt with stage UNBLOCK_SMARTCARDPIN and status ERROR, keeping
        /// only their message, so whatever stage the handler reported is replaced.
        /// </summary>
        public DataResponse<CmsProcessStatus> UnlockSmartcard (CmsOperationRequest request)
        {
            Stopwatch operationStopWatch = null;
            ICallbackWrapper callbackWrapper = null;
            RaUnlockHandler handler = null;
            request.LifeCycleId = LifeCycleIds.RAUNLOCK;
            Logger.Info("RA Unlock now starting.");
            var response = new DataResponse<CmsProcessStatus>() { IsSuccess = true };

            try
            {
                operationStopWatch = Stopwatch.StartNew();
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                handler = resolver.Resolve<RaUnlockHandler>();
                handler.LogServerSideMessage = false;
                CentralData.CentralData.Request = request;
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);

                // The handler's response passes through unchanged on success and is then pushed in
                // finally.
                response = handler.HandleRequest();
            }
            catch (CmsProcessException e)
            {
                Logger.Warn("Exception at top level in CMS Hub - RA Unlock.");
                var responseMessage = e.CmsProcessStatus.Message;
                var statusObject = new CmsProcessStatus(ConstantStrings.UNBLOCK_SMARTCARDPIN, Types.StatusType.ERROR, responseMessage);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            catch (Exception e)
            {
                Logger.Error($"Unexpected Exception at top level in CMS Hub - RA Unlock. Error message: {e.Message}");
                var statusObject = new CmsProcessStatus(ConstantStrings.UNBLOCK_SMARTCARDPIN, Types.StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            finally
            {
                ClientUpdate(response?.Data);
                handler?.Cleanup();
                handler?.LogMessageServerSide(Types.OperationType.RAUNLOCK, operationStopWatch, response, GetUserAgentString());
            }
            Logger.Info("RA Unlock now ending.");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Changes a PIN from the RA side under RACHANGEPIN, following the same steps as
        /// UnlockSmartcard; failures are restaged as CHANGE_SMARTCARDPIN and logged as RACHANGEPIN.
        /// </summary>
        public DataResponse<CmsProcessStatus> UserPinChange(CmsOperationRequest request)
        {
            Stopwatch operationStopWatch = null;
            ICallbackWrapper callbackWrapper = null;
            RaChangePinHandler handler = null;
            request.LifeCycleId = LifeCycleIds.RACHANGEPIN;
            Logger.Info("RA Change Pin now starting.");
            var response = new DataResponse<CmsProcessStatus>() { IsSuccess = true };

            try
            {
                operationStopWatch = Stopwatch.StartNew();
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                handler = resolver.Resolve<RaChangePinHandler>();
                handler.LogServerSideMessage = false;
                CentralData.CentralData.Request = request;
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);

                // Any CmsProcessException from here keeps only its message; the stage and status
                // come from the catch below.
                response = handler.HandleRequest();
            }
            catch (CmsProcessException e)
            {
                Logger.Warn("Exception at top level in CMS Hub - RA Change Pin.");
                var responseMessage = e.CmsProcessStatus.Message;
                var statusObject = new CmsProcessStatus(ConstantStrings.CHANGE_SMARTCARDPIN, Types.StatusType.ERROR, responseMessage);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            catch (Exception e)
            {
                Logger.Error($"Unexpected Exception at top level in CMS Hub - RA Change Pin. Error message: {e.Message}");
                var statusObject = new CmsProcessStatus(ConstantStrings.CHANGE_SMARTCARDPIN, Types.StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            finally
            {
                ClientUpdate(response?.Data);
                handler?.Cleanup();
                handler?.LogMessageServerSide(Types.OperationType.RACHANGEPIN, operationStopWatch, response, GetUserAgentString());
            }
            Logger.Info("RA Change Pin now ending.");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Changes a PIN in self-service mode under SELFCHANGEPIN. Unlike the other self-service
        /// methods, it replies through ClientUpdate and does not translate process messages.
        /// Failures are restaged as CHANGE_SMARTCARDPIN, with ERR5022 as the fallback text.
        /// </summary>
        public DataResponse<CmsProcessStatus> UserPinChangeSelfService(CmsOperationRequest request)
        {
            Stopwatch operationStopWatch = null;
            ICallbackWrapper callbackWrapper = null;
            SelfChangePinHandler handler = null;
            request.LifeCycleId = LifeCycleIds.SELFCHANGEPIN;
            Logger.Info("Self Change Pin now starting.");
            var response = new DataResponse<CmsProcessStatus>() { IsSuccess = true };

            try
            {
                operationStopWatch = Stopwatch.StartNew();
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                handler = resolver.Resolve<SelfChangePinHandler>();
                handler.LogServerSideMessage = false;
                CentralData.CentralData.Request = request;
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);

                // Same handling as UserPinChange from here on; only the handler type and the
                // logged operation type differ.
                response = handler.HandleRequest();
            }
            catch (CmsProcessException e)
            {
                Logger.Warn("Exception at top level in CMS Hub - Self Change Pin.");
                var responseMessage = e.CmsProcessStatus.Message;
                var statusObject = new CmsProcessStatus(ConstantStrings.CHANGE_SMARTCARDPIN, Types.StatusType.ERROR, responseMessage);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            catch (Exception e)
            {
                Logger.Error($"Unexpected Exception at top level in CMS Hub - Self Change Pin. Error message: {e.Message}");
                var statusObject = new CmsProcessStatus(ConstantStrings.CHANGE_SMARTCARDPIN, Types.StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            finally
            {
                ClientUpdate(response?.Data);
                handler?.Cleanup();
                handler?.LogMessageServerSide(Types.OperationType.SELFCHANGEPIN, operationStopWatch, response, GetUserAgentString());
            }
            Logger.Info("Self Change Pin now ending.");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Repairs a card through RepairHandler using the same timed, retry-checked steps as
        /// IssueSmartcard, logged under OperationType.REPAIR, and leaves request.LifeCycleId as the
        /// client sent it.
        /// </summary>
        public DataResponse<CmsProcessStatus> RepairSmartcard(CmsOperationRequest request)
        {
            Stopwatch operationStopWatch = null;
            ICallbackWrapper callbackWrapper = null;
            RepairHandler handler = null;
            Logger.Info("Repair Starting");
            var response = new DataResponse<CmsProcessStatus>();

            try
            {
                operationStopWatch = Stopwatch.StartNew();
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                handler = resolver.Resolve<RepairHandler>();
                handler.LogServerSideMessage = false;
                CentralData.CentralData.Request = request;
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);
                /*
                 * Turn the incoming retry flag into a boolean to avoid language issues.
                 */
                var retryFlag = request.RetryFlag == ConstantStrings.TRUE ? true : false;

                /*
                 * Next handle the retry logic
                 */
                HandleRetry(retryFlag, false);

                // Runs only when HandleRetry allowed the call; a refused retry reports ERR5046 as
                // an RA operation.
                response = handler.HandleRequest();
            }
            catch (CmsProcessException e)
            {
                Logger.Warn("Exception at top level in CMS Hub - RepairSmartcard.");
                response = ResponseBuilder.GetResponse(false, e.CmsProcessStatus, 0, "");
            }
            catch (Exception e)
            {
                Logger.Error($"Unexpected Exception at top level in CMS Hub - RepairSmartcard. Error message: {e.Message}");
                var statusObject = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, Types.StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            finally
            {
                ClientUpdate(response?.Data);
                handler?.Cleanup();
                handler?.LogMessageServerSide(Types.OperationType.REPAIR, operationStopWatch, response, GetUserAgentString());
            }

            Logger.Info("Repair Finishing");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Checks whether a card can be renewed and replies with one message string through
        /// ValidateForRenewResponse. A request whose LifeCycleId equals SELF_RENEW goes to
        /// ValidateForSelfRenew before any other work, so the code below runs only for the RA path,
        /// and the self path does its own origin check and flagging. Unlike the subject-details
        /// methods, the handler is cleaned up in finally.
        /// </summary>
        public DataResponse<CmsProcessStatus> ValidateForRenew(CmsOperationRequest request)
        {
            /*
             * If this request is for Self Renew, we hand it
             * off to another method for handling it.  This
             * is preferable to just having one big method as
             * logging for the RA is different from the logging
             * for the self service user.
             */
            if (request.LifeCycleId == LifeCycleIds.SELF_RENEW)
            {
                return ValidateForSelfRenew(request);
            }
            ICallbackWrapper callbackWrapper = null;
            ValidateForRaRenewHandler handler = null;
            Logger.Info("Validate For RA Renew Starting");
            // Starts with no Data. On failure IsSuccess is set false on this object and Data stays
            // unset, so callers must check IsSuccess before reading Data.
            var response = new DataResponse<CmsProcessStatus>();
            var responseMessage = string.Empty;

            try
            {
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                handler = resolver.Resolve<ValidateForRaRenewHandler>();
                CentralData.CentralData.Request = request;
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);

                response = handler.HandleRequest();
                // A null Data here throws into the generic catch, which gives ERR5022.
                responseMessage = response.Data.Message;
            }
            catch (CmsProcessException e)
            {
                Logger.Warn("Exception at top level in CMS Hub - ValidateForRenew.");
                responseMessage = e.CmsProcessStatus.Message;
                response.IsSuccess = false;
            }
            catch (Exception e)
            {
                Logger.Error($"Exception at top level in CMS Hub - ValidateForRenew. Error message: {e.Message}");
                responseMessage = ConstantStrings.ERR5022_MESSAGE;
                response.IsSuccess = false;
            }
            finally
            {
                /*
                 * Now do the cleanup regardless of whether an exception was
                 * thrown or not.
                 */
                handler?.Cleanup();
            }

            /*
             * In the event that for some unexpected reason the responsemessage
             * is an empty string, we change that message to be a generic error
             * message rather than risk returning an empty string to the client.
             */
            if (string.IsNullOrEmpty(responseMessage))
            {
                responseMessage = ConstantStrings.ERR5022_MESSAGE;
            }

            Logger.Info($"Message about to be sent back to the javascript callback is: {responseMessage}");
            // Sent after cleanup, so the client learns the outcome only once the handler has been
            // released.
            ValidateForRenewUpdate(responseMessage);

            Logger.Info("ValidateForRenew now ending.");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Private, so it is reached only through ValidateForRenew. It runs
        /// ValidateForSelfRenewHandler with its own log lines and answers on the same
        /// ValidateForRenewResponse callback, applying the same ERR5022 fallback for an empty
        /// message.
        /// </summary>
        private DataResponse<CmsProcessStatus> ValidateForSelfRenew(CmsOperationRequest request)
        {
            ICallbackWrapper callbackWrapper = null;
            ValidateForSelfRenewHandler handler = null;
            Logger.Info("Validate For Self Renew Starting");
            var response = new DataResponse<CmsProcessStatus>();
            var responseMessage = string.Empty;

            try
            {
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                handler = resolver.Resolve<ValidateForSelfRenewHandler>();
                CentralData.CentralData.Request = request;
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);

                response = handler.HandleRequest();
                // As on the RA path, a null Data lands in the generic catch.
                responseMessage = response.Data.Message;
            }
            catch (CmsProcessException e)
            {
                Logger.Warn("Exception at top level in CMS Hub - ValidateForSelfRenew.");
                responseMessage = e.CmsProcessStatus.Message;
                response.IsSuccess = false;
            }
            catch (Exception e)
            {
                Logger.Error($"Exception at top level in CMS Hub - ValidateForSelfRenew. Error message: {e.Message}");
                responseMessage = ConstantStrings.ERR5022_MESSAGE;
                response.IsSuccess = false;
            }
            finally
            {
                /*
                 * Now do the cleanup regardless of whether an exception was
                 * thrown or not.
                 */
                handler?.Cleanup();
            }

            /*
             * In the event that for some unexpected reason the responsemessage
             * is an empty string, we change that message to be a generic error
             * message rather than risk returning an empty string to the client.
             */
            if (string.IsNullOrEmpty(responseMessage))
            {
                responseMessage = ConstantStrings.ERR5022_MESSAGE;
            }

            Logger.Info($"Message about to be sent back to the javascript callback is: {responseMessage}");
            ValidateForRenewUpdate(responseMessage);

            Logger.Info("ValidateForSelfRenew now ending.");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Renews a card from the RA side through RaRenewHandler. It is timed and retry-checked
        /// with the RA error text (selfOperation false), and in finally it pushes the status,
        /// cleans up the handler and logs under RARENEW.
        /// </summary>
        public DataResponse<CmsProcessStatus> RenewByRA(CmsOperationRequest request)
        {
            Stopwatch operationStopWatch = null;
            ICallbackWrapper callbackWrapper = null;
            RaRenewHandler handler = null;
            Logger.Info("RA Renew Starting");
            var response = new DataResponse<CmsProcessStatus>();

            try
            {
                operationStopWatch = Stopwatch.StartNew();
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                handler = resolver.Resolve<RaRenewHandler>();
                handler.LogServerSideMessage = false;
                CentralData.CentralData.Request = request;
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);
                /*
                 * Turn the incoming retry flag into a boolean to avoid language issues.
                 */
                var retryFlag = request.RetryFlag == ConstantStrings.TRUE ? true : false;

                /*
                 * Next handle the retry logic
                 */
                HandleRetry(retryFlag, false);

                // Reached only when the retry check passed or this is a first attempt, which also
                // reset retryAllowed to true.
                response = handler.HandleRequest();
            }
            catch (CmsProcessException e)
            {
                Logger.Warn("Exception at top level in CMS Hub - RA Renew.");
                response = ResponseBuilder.GetResponse(false, e.CmsProcessStatus, 0, "");
            }
            catch (Exception e)
            {
                Logger.Error($"Unexpected Exception at top level in CMS Hub - RA Renew. Error message: {e.Message}");
                var statusObject = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, Types.StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            finally
            {
                ClientUpdate(response?.Data);
                handler?.Cleanup();
                handler?.LogMessageServerSide(Types.OperationType.RARENEW, operationStopWatch, response, GetUserAgentString());
            }

            Logger.Info("RA Renew Finishing");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }

        /// <summary>
        /// Renews a card in self-service mode through SelfRenewHandler. It is the only caller that
        /// passes true to HandleRetry, so a refused retry reports ERR5047. Unlike the other
        /// self-service methods, it pushes the result through ClientUpdate and reports unexpected
        /// errors with INITIATING_SMARTCARD and ERR5022.
        /// </summary>
        public DataResponse<CmsProcessStatus> RenewSelfService(CmsOperationRequest request)
        {
            Stopwatch operationStopWatch = null;
            ICallbackWrapper callbackWrapper = null;
            SelfRenewHandler handler = null;
            Logger.Info("Self Renew Starting");
            var response = new DataResponse<CmsProcessStatus>();

            try
            {
                operationStopWatch = Stopwatch.StartNew();
                CheckAccessAllowedToCMSHub();

                InProgressStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
                callbackWrapper = resolver.Resolve<ICallbackWrapper>();
                handler = resolver.Resolve<SelfRenewHandler>();
                handler.LogServerSideMessage = false;
                CentralData.CentralData.Request = request;
                callbackWrapper.Attach(this);
                handler.AttachCallbackWrapper(callbackWrapper);
                /*
                 * Turn the incoming retry flag into a boolean to avoid language issues.
                 */
                var retryFlag = request.RetryFlag == ConstantStrings.TRUE ? true : false;

                /*
                 * Next handle the retry logic
                 */
                HandleRetry(retryFlag, true);

                // Runs only once the retry check has passed; process exceptions from here are
                // passed to the client with their own stage and status.
                response = handler.HandleRequest();
            }
            catch (CmsProcessException e)
            {
                Logger.Warn("Exception at top level in CMS Hub - Self Renew.");
                response = ResponseBuilder.GetResponse(false, e.CmsProcessStatus, 0, "");
            }
            catch (Exception e)
            {
                Logger.Error($"Unexpected Exception at top level in CMS Hub - Self Renew. Error message: {e.Message}");
                var statusObject = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, Types.StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE);
                response = ResponseBuilder.GetResponse(false, statusObject, 0, "");
            }
            finally
            {
                ClientUpdate(response?.Data);
                handler?.Cleanup();
                handler?.LogMessageServerSide(Types.OperationType.SELFRENEW, operationStopWatch, response, GetUserAgentString());
            }

            Logger.Info("Self Renew Finishing");
            InProgressStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);

            return response;
        }
    }
}
