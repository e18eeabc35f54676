/*
 * Sends CMS requests as JSON over HTTP POST, polls for certificate status and masks two fields
 * before anything is logged. SendData builds the URL from CodeBase, a constant prefix and the
 * service name. It adds headers and a cookie chosen by SelfServiceUnlock, writes the UTF-8 body
 * and reads the reply, all through IWebRequestFactory. RetrieveCertificate calls SendData
 * repeatedly and parses each reply with ICmsSerializer. The public properties are shared state
 * that SendData reads on every call, so callers set them before sending.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using System.Threading;
using ExternalServices.Model.Constants;
using ExternalServices.Model.CmsData;
using NLog;

namespace ExternalServices.CMS
{
    public class Cms : ICms
    {
        #region Fields
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Turns CmsData into the request body text and parses reply text; SendData and
        /// RetrieveCertificate both depend on it.
        /// </summary>
        private readonly ICmsSerializer _serializer;
        /// <summary>
        /// Creating the request, writing the body and reading the reply in SendData all go through
        /// this factory.
        /// </summary>
        private readonly IWebRequestFactory _webRequestFactory;






        #endregion

        #region Constructors
        public Cms(ICmsSerializer serializer, IWebRequestFactory webRequestFactory)
        {
            _serializer = serializer;
            _webRequestFactory = webRequestFactory;
        }
        #endregion

        #region Methods

        #region Service calls
        /// <summary>
        /// Returns the raw reply text. Throws when the reply contains the access-denied marker, or
        /// the timeout marker in self-service mode; any network error raised by the factory also
        /// reaches the caller.
        /// </summary>
        public string SendData(CmsData request, string serviceName)
        {
            string responseString = null;
            Logger.Debug("In Cms SendData() method.");
            // The body is logged only after masking, so the unmasked text never reaches the log.
            string xmlData = _serializer.SerializeCmsRequest(request);
            LogRequest(xmlData);
            var bytes = Encoding.UTF8.GetBytes(xmlData);

            // No separator is inserted between the three parts, so each part must already fit the
            // full URL as it stands.
            string url = CodeBase + ConstantStrings.CMS_PREFIX + serviceName;

            var httpRequestObject = _webRequestFactory.Create(url);

            httpRequestObject.Method = ConstantStrings.POST;
            // Sends the Windows credentials of the current process identity when the server asks
            // for integrated authentication.
            httpRequestObject.Credentials = CredentialCache.DefaultNetworkCredentials;
            httpRequestObject.ContentType = ConstantStrings.APPLICATION_TYPE;

            // Self-service mode identifies the caller by user id, card serial and certificate
            // serial; the other mode uses user id and SSO ticket.
            if (SelfServiceUnlock)
            {
                httpRequestObject.Headers.Add(ConstantStrings.CMSUSERUUID, CmsUserId);
                httpRequestObject.Headers.Add(ConstantStrings.CMSSERIALNUMBER, CardSerialNumber);
                httpRequestObject.Headers.Add(ConstantStrings.CERTSERIALNUMBER, CertSerialNumber);

            }
            else
            {
                httpRequestObject.Headers.Add(ConstantStrings.CMS_USER, CmsUserId);
                httpRequestObject.Headers.Add(ConstantStrings.CMS_TICKET, SsoTicket);
            }
            httpRequestObject.Headers.Add(ConstantStrings.CACHE_CONTROL, ConstantStrings.NO_CACHE);
            httpRequestObject.Headers.Add(ConstantStrings.PRAGMA, ConstantStrings.NO_CACHE);
            // The session header is skipped when SessionId is null, but the cookie below is still
            // sent, and string.Format renders a null SessionId as an empty string.
            if (SessionId != null)
            {
                httpRequestObject.Headers.Add(ConstantStrings.SESSION_HEADER, SessionId);
            }

            if (SelfServiceUnlock)
            {
                httpRequestObject.Headers.Add(ConstantStrings.COOKIE_HEADER, string.Format(ConstantStrings.SELFSERVICE_COOKIE_FORMAT, SessionId));
            }
            else
            {
                httpRequestObject.Headers.Add(ConstantStrings.COOKIE_HEADER, string.Format(ConstantStrings.COOKIE_FORMAT, SsoTicket, SessionId));
            }
            Logger.Debug("About to set up cookies.");
            var uri = new Uri(url);

            // Uses the UTF-8 byte count rather than the string length, which differs for non-ASCII
            // text. It must be set before the request stream is opened.
            httpRequestObject.ContentLength = bytes.Length;

            using (var stream = _webRequestFactory.GetRequestStream(httpRequestObject))
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            using (var response = _webRequestFactory.GetResponseStream(httpRequestObject))
            {
                responseString = response.ReadToEnd();
            }

            // These checks run before logging, so a rejected reply is never logged. Each check is
            // a plain substring match anywhere in the body.
            if (responseString.Contains(InternalErrors.CMS_SERVICE_ACCESS_DENIED))
            {
                throw new Exception(InternalErrors.CMS_SERVICE_ACCESS_DENIED_MESSAGE);
            }

            if (SelfServiceUnlock && responseString.Contains(InternalErrors.CMS_SERVICE_TIMEOUT))
            {
                //perform checks if the CMS service does not respond within the default timeout interval.
                throw new Exception(InternalErrors.CMS_SERVICE_TIMEOUT_MESSAGE);
            }

            // A null reply would already have failed the Contains calls above, so in practice this
            // branch covers an empty body.
            if (string.IsNullOrEmpty(responseString))
            {
                Logger.Debug("Message returned from server is null or empty.");
            }
            else
            {
                LogResponse(responseString);
            }
            return responseString;
        }
        #endregion

        #region Certificate operations
        /// <summary>
        /// Polls GET_CSR_STATUS with doubling delays until a reply carries a certificate string or
        /// the total wait reaches MAX_TIME_TO_POLL milliseconds. The last parsed reply is returned
        /// even if its certificate is still null; an empty reply gives null.
        /// </summary>
        public CsrStatus RetrieveCertificate(CmsData request)
        {
            int timeWaited = 0;
            int delayInterval = 1000;
            string stringResponse;
            CsrStatus response;
            do
            {
                stringResponse = SendData(request, ConstantStrings.GET_CSR_STATUS);
                Logger.Debug("CMS RetrieveCertificate: response is: " + RemoveSensitiveData(stringResponse));
                response = _serializer.DeserializeCmsResponse<CsrStatus>(stringResponse);
                if (response?.CertificateString != null)
                    break;
                // Delays run 1000, 2000, 4000 ms and so on, so after n failed polls the total is
                // 1000 × (2^n − 1) ms. With a limit of 10000, a fourth poll runs at 7000 ms. The
                // loop then ends after the next 8000 ms sleep, at 15000 ms, and returns the fourth
                // reply.
                Thread.Sleep(delayInterval);
                timeWaited = timeWaited + delayInterval;
                delayInterval = delayInterval * 2;
            } while (timeWaited < int.Parse(ConstantStrings.MAX_TIME_TO_POLL));

            return response;
        }
        #endregion

        #region Helper Methods
        private void LogRequest(string message)
        {
            string returnString = RemoveSensitiveData(message);
            Logger.Debug("Message sent to server is : " + returnString);
        }

        private void LogResponse(string message)
        {
            string returnString = RemoveSensitiveData(message);
            Logger.Debug("Message returned from server is : " + returnString);
        }

        /// <summary>
        /// If masking throws for any reason, a fixed notice is returned in place of the text. This
        /// includes a null message and a field with no comma after it. Unmasked data is therefore
        /// never logged.
        /// </summary>
        private string RemoveSensitiveData(string message)
        {
            string returnString = string.Empty;
            try
            {
                string modifiedString = RemoveInitialSoPin(message);
                modifiedString = RemoveSsoTicket(modifiedString);
                returnString = modifiedString;
            }
            catch (Exception e)
            {
                returnString = "Failed to remove sensitive data from the message, so not writing it to the log file.";
                Logger.Debug("Failed to remove sensitive data from string to go into log file.  Message is: " + e.Message);
            }
            return returnString;
        }

        /// <summary>
        /// Expects JSON such as {"initialSoPin":"1234","x":1}. The offset 14 skips the 12-character
        /// name plus the closing quote and colon. Everything up to the next comma is then replaced,
        /// giving {"initialSoPin":not logged,"x":1}. A null value is left unchanged, and only the
        /// first occurrence is masked.
        /// </summary>
        private string RemoveInitialSoPin(string message)
        {
            string logString = string.Empty;
            int parameterIndex = message.IndexOf("initialSoPin");
            if (parameterIndex == -1)
            {
                logString = message;
            }
            else
            {
                int parameterDataIndex = parameterIndex + 14;
                string shortTrimmedString = message.Substring(parameterDataIndex);
                int commaLocationInString = shortTrimmedString.IndexOf(",");
                if (shortTrimmedString.StartsWith("null"))
                {
                    logString = message;
                }
                else
                {
                    logString = message.Remove(parameterDataIndex, commaLocationInString);
                    logString = logString.Insert(parameterDataIndex, "not logged");
                }
            }
            return logString;
        }

        /// <summary>
        /// Works like RemoveInitialSoPin with offset 11: the 9-character name plus the quote and
        /// colon. When the value is the last field, no comma follows, so Remove throws and
        /// RemoveSensitiveData logs the notice instead.
        /// </summary>
        private string RemoveSsoTicket(string message)
        {
            string logString = string.Empty;
            int parameterIndex = message.IndexOf("ssoTicket");
            if (parameterIndex == -1)
            {
                logString = message;
            }
            else
            {
                int parameterDataIndex = parameterIndex + 11;
                string shortTrimmedString = message.Substring(parameterDataIndex);
                int commaLocationInString = shortTrimmedString.IndexOf(",");
                if (shortTrimmedString.StartsWith("null"))
                {
                    logString = message;
                }
                else
                {
                    logString = message.Remove(parameterDataIndex, commaLocationInString);
                    logString = logString.Insert(parameterDataIndex, "not logged");
                }
            }
            return logString;
        }
        #endregion

        #region Properties
        /// <summary>
        /// These properties are never cleared after a call, so their values carry over to later
        /// requests on the same instance.
        /// </summary>
        public string CmsUserId { get; set; }
        public string CodeBase { get; set; }
        public string SsoTicket { get; set; }
        public string SessionId { get; set; }
        /// <summary>
        /// Selects the header set, the cookie format and the extra timeout check in SendData.
        /// </summary>
        public bool SelfServiceUnlock { get; set; }
        public string CardSerialNumber { get; set; }
        public string CertSerialNumber { get; set; }
        #endregion

        #endregion
    }
}
