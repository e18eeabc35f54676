/*
 * Runs the shared steps of a smartcard management process and leaves the operation-specific work
 * to subclasses. The usual order is: attach a callback wrapper, validate the request, build card
 * information with GetCardInfo, then run ValidateCards, which passes the populated service
 * provider to the validator. Any failed validation throws a CmsProcessException. After the
 * operation, LogMessageServerSide records the outcome and Cleanup restores the platform's
 * enrollment mode and deletes images. The logging and cleanup methods catch their own exceptions,
 * so a failure in them never masks the process result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CentralData;
using CrossCutter;
using VALDEREN.Common;
using ExternalServices;
using ExternalServices.CardServices;
using ExternalServices.CMS;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Exceptions;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ExternalServices.Utility;
using ElbeMex.CMS.RequestValidation;
using ElbeMex.CMS.ServiceProvider;
using ElbeMex.CMS.ServiceProviderValidation;
using NLog;

namespace ElbeMex.CMS.Handlers
{
    public abstract class BaseCmsProcessHandler
    {
        protected IPlatformService _platformService;
        protected ICmsService _cmsService;
        protected IBaseRequestValidator _requestValidator;
        protected IBaseServiceProvider _serviceProvider;
        protected IBaseServiceProviderValidator _serviceProviderValidator;
        protected ICardServiceProviderFactory _cardServiceProviderFactory;
        protected ICallbackWrapper _callbackWrapper;

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Controls only the remote log entry; the local timing line is written whether or not this
        /// is set.
        /// </summary>
        public bool LogServerSideMessage { get; set; }

        /// <summary>
        /// Must be called before any subclass sends status updates, because no constructor in this
        /// hierarchy sets the wrapper.
        /// </summary>
        public void AttachCallbackWrapper(ICallbackWrapper callbackWrapper)
        {
            _callbackWrapper = callbackWrapper;
        }

        /// <summary>
        /// Stops the given stopwatch itself, so callers should not stop it first.
        /// </summary>
        public void LogMessageServerSide(OperationType operationType, Stopwatch watch, DataResponse<CmsProcessStatus> outcome,
            string userAgent)
        {
            try
            {
                watch.Stop();
                // Rounds up to whole seconds, so 2.1 s is reported as 3 and 0.2 s as 1.
                var timeTaken = (int)System.Math.Ceiling(watch.Elapsed.TotalSeconds);

                Logger.Info($"Operation completed in {timeTaken} seconds.");

                if (!LogServerSideMessage) return;

                // These operations use no RA card, so the RA UUID is left out of their message.
                List<OperationType> operationTypesWithoutRa = new List<OperationType>()
                {
                    OperationType.DATAUPDATE, OperationType.PROVISIONPIN, OperationType.UNPROVISIONPIN
                };

                // Null-conditional access lets logging proceed with blank fields when no card
                // service was set up, such as after an early validation failure.
                var cardService = _serviceProvider?.GetSubjectCardService();
                var serialNumber = cardService?.Card?.SerialNumber;
                var uuid = cardService?.Card?.Uuid;
                var cardType = cardService?.Card?.Type;
                var raCardService = _serviceProvider?.GetRaCardService();
                var raUuid = raCardService?.Card?.Uuid;
                var operationStatus = string.Empty;
                // A null outcome counts as FAIL.
                if (outcome?.IsSuccess == true)
                {
                    operationStatus = "SUCCESS";
                }
                else
                {
                    operationStatus = "FAIL";
                }

                string message = $"GARRADEX Credential Management Version={VersionInfo.GetFileVersion()}. UserAgent={userAgent}. Operation={operationType}. operationStatus={operationStatus}. subjectCardType={cardType}. Time taken={timeTaken} seconds. ";
                message += $"SubjectUUID={uuid}. SubjectSerialNumber={serialNumber}. ";
                if (!operationTypesWithoutRa.Contains(operationType))
                {
                    message += $"RAUUID={raUuid}. ";
                }

                message += $"statusMessage={outcome?.Data?.Message}";

                Logger.Info($"Message being sent to server side logs is: {message}");

                // Sends the message with the request's lifecycle id and the subject serial number,
                // and is skipped when no CMS service is present.
                _cmsService?.LogClientMessage(CentralData.CentralData.Request.LifeCycleId, serialNumber, message, Constants.CLIENT_INFO);
            }
            catch (Exception e)
            {
                Logger.Error($"Exception when trying to log server side data. Error message: {e.Message}");
            }
        }

        public void ValidateRequest()
        {
            var response = _requestValidator.Validate();
            // A null response is treated the same as a failed one.
            if (response?.IsSuccess is null or false)
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                    StatusType.ERROR, response.ErrorMessage));
        }

        /// <summary>
        /// Must run before ValidateCards, because that method validates the provider this step
        /// fills in.
        /// </summary>
        public void GetCardInfo(bool checkUuid)
        {
            var serviceProvider = _cardServiceProviderFactory.CreateCardServiceProvider(checkUuid);
            _serviceProvider.CardServiceProvider = serviceProvider;
        }

        /// <summary>
        /// Virtual so subclasses can send the back-end setup to a helper instead.
        /// </summary>
        public virtual void SetupBackEndCmsData(BackEndOpType backEndOpType)
        {
            _cmsService?.SetupCmsData(backEndOpType);
        }

        public void ValidateCards()
        {
            // The validator reads the cards from this provider, so it is assigned right before
            // each Validate call.
            _serviceProviderValidator.CmsProcessServiceProvider = _serviceProvider;
            var response = _serviceProviderValidator.Validate();
            if (response?.IsSuccess is null or false)
            {
                Logger.Debug("BaseCmsProcessHandler - service provider validation failed.  Error message is: " + response.ErrorMessage);
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                    StatusType.ERROR, response.ErrorMessage));
            }
        }

        /// <summary>
        /// Both steps swallow their own exceptions, so the registry reset never stops the image
        /// deletion.
        /// </summary>
        public void Cleanup()
        {
            ResetRegistry();
            RemoveUnneededImages();
        }

        private void ResetRegistry()
        {
            try
            {
                // Puts the enrollment mode back to the Agile applet; a failure is only logged.
                var registryRes = _platformService.SetSeries8EnrollmentMode(AppletType.Agile);
                if (!registryRes.IsSuccess)
                {
                    Logger.Info("Failed to ensure we are back to the Agile applet in the registry.");
                }
            }
            catch (Exception e)
            {
                Logger.Info("Exception raised when attempting to ensure we are back to the Agile applet in the registry.  Exception message is: " + e.Message);
            }
        }

        private void RemoveUnneededImages()
        {
            try
            {
                // The Images folder sits in the parent directory of the log path.
                var imageDirPath = Path.Combine(Directory.GetParent(Log.LogPath).FullName, "Images");
                var imagesDir = new DirectoryInfo(imageDirPath);
                if (!imagesDir.Exists)
                {
                    Logger.Debug("No image directory, so no images to delete.");
                    return;
                }

                var imageExtensions = new[] { "*.png", "*.bmp", "*.jpg", "*.jpeg" };
                // GetFiles searches only the top level of the folder, so subfolders are not
                // touched.
                var files = imageExtensions.SelectMany(ext => imagesDir.GetFiles(ext));
                foreach (var file in files)
                {
                    // Any failed delete ends the loop through the outer catch, which leaves the
                    // remaining files in place.
                    file.Delete();
                }
            }
            catch (Exception e)
            {
                Logger.Info("Failed to remove images from directory.  Exception message is: " + e.Message);
            }
        }
    }
}
