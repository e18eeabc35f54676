/*
 * Decides whether self-renewal can proceed given the IA software on the platform, returning a
 * Response whose failure carries the error message to show. Only Oberthur subject cards are
 * examined; any other card type passes at once. For Oberthur cards, IA details are fetched from
 * the platform service and handled by IA name. The Garradex IA is checked for its reboot state
 * and, before a reboot, for its spring-check setting, which this class may switch off through the
 * platform service. The BT IA is accepted only at two listed versions and then limits renewal to
 * the compatibility applet. Any other IA fails.
 */
using System;
using System.Collections.Generic;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Platform;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using NLog;
using ElbeMex.CMS.ServiceProvider;

namespace ElbeMex.CMS.ServiceProviderValidation
{
    public class SelfRenewServiceProviderValidatorHelper : ISelfRenewServiceProviderValidatorHelper
    {
        private readonly IPlatformService _platformService;
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public SelfRenewServiceProviderValidatorHelper(IPlatformService platformService)
        {
            _platformService = platformService;
        }

        /// <summary>
        /// Entry point. A missing subject card fails with ERR5022; a card of any type other than
        /// Oberthur returns success without contacting the platform.
        /// </summary>
        public Response SelfRenewPlatformChecks(BaseServiceProvider serviceProvider)
        {
            Response response = new Response { IsSuccess = true };

            var subjectCardService = serviceProvider.GetSubjectCardService();
            if (subjectCardService == null)
            {
                response.ErrorMessage = ConstantStrings.ERR5022_MESSAGE;
                response.IsSuccess = false;
                return response;
            }

            //If card is Cosmopolitan then we don't need to do these checks
            if (subjectCardService.Card.Type != CardType.Oberthur)
            {
                Logger.Info("Subject card is not an Oberthur card, so don't need OT middleware.");
                return response;
            }

            // The IA result replaces the default success response, so its outcome becomes the
            // outcome of the whole check.
            response = HandleIASpecificLogic(subjectCardService);

            return response;
        }

        private Response HandleIASpecificLogic(ExternalServices.CardServices.CardService subjectCardService)
        {
            Response response = new Response { IsSuccess = true };

            var iaDetailsWrapper = _platformService.GetIADetails();
            // Both a failed call and a reply without IA details fail with ERR5035, so the
            // dereferences below only see non-null details.
            if (!iaDetailsWrapper.IsSuccess || iaDetailsWrapper.Data?.IaDetails == null)
            {
                Logger.Info("ServiceProvider validation failed: failed to get IA Details.");
                response.IsSuccess = false;
                response.ErrorMessage = ConstantStrings.ERR5035_MESSAGE;
                return response;
            }

            IaDetailsWrapper wrapper = iaDetailsWrapper.Data;
            IaDetails iaDetails = wrapper?.IaDetails;

            string iaName = iaDetails.Name;
            string iaMaxVersion = iaDetails.MaxVersion;

            // Names are matched exactly against constants; an IA with any other name reaches the
            // final else and fails with ERR5037.
            if (iaName == ConstantStrings.GARRADEX_IA)
            {
                response = HandleGarradexIa(wrapper);
            }
            else if (iaName == ConstantStrings.BT_IA)
            {
                //"BT - Liberty v13.00"
                //"BT Liberty v11"
                //Only the compatibility applet needs to be renewed for these versions.
                //Any applets with invalid certificates must NOT be renewed.
                if (iaMaxVersion == ConstantStrings.IA_VERSION_ELEVEN || iaMaxVersion == ConstantStrings.IA_VERSION_THIRTEEN)
                {
                    // Side effect on the shared card object: later renewal steps reading
                    // AppletsToSelfRenew see only the compatibility applet, while this check still
                    // reports success.
                    subjectCardService.Card.AppletsToSelfRenew = new List<AppletType>() { AppletType.Compatibility };
                    Logger.Info("BT Version 11 or 13.  Continue with self renew, but only renew compatibility applet.");
                }
                else
                {
                    Logger.Info("ServiceProvider validation failed: unsupported IA.");
                    response.IsSuccess = false;
                    response.ErrorMessage = ConstantStrings.ERR5037_MESSAGE;
                    return response;
                }
            }
            else
            {
                Logger.Info("ServiceProvider validation failed: unsupported IA.");
                response.IsSuccess = false;
                response.ErrorMessage = ConstantStrings.ERR5037_MESSAGE;
                return response;
            }

            return response;
        }

        /// <summary>
        /// Branches on the IA's reported reboot status. An unknown status leads to the spring-check
        /// verification, and a restarted status passes. Any value matching neither constant fails
        /// with ERR5036 as a pending reboot.
        /// </summary>
        private Response HandleGarradexIa(IaDetailsWrapper iaDetailsWrapper)
        {
            Response response = new Response { IsSuccess = true };

            //It should be unknown as there have been no restarts after the client newly installed the IA.
            string hasRebooted = iaDetailsWrapper.IaOsDetails.HasRebooted;
            if (hasRebooted == ConstantStrings.IA_RESTART_STATUS_UNKNOWN)
            {
                return VerifySpringCheck(iaDetailsWrapper);
            }
            if (hasRebooted == ConstantStrings.IA_RESTARTED)
            {
                Logger.Info("IA has already restarted.  Run self renew now.");
            }
            else
            {
                Logger.Info("ServiceProvider validation failed: pending reboot.");
                response.IsSuccess = false;
                response.ErrorMessage = ConstantStrings.ERR5036_MESSAGE;
                return response;
            }
            return response;
        }

        /// <summary>
        /// Parses MaxVersion and MinVersion as a major and a minor number, then acts on the
        /// spring-check status. For example, "2" and "1" give 2 and 1: with the check on and
        /// unlocked, it is switched off, but the method still fails with ERR5036 because that
        /// version needs a restart. By contrast, "2"/"2" or "3"/"0" succeed at once.
        /// </summary>
        private Response VerifySpringCheck(IaDetailsWrapper iaDetailsWrapper)
        {
            int maxVer;
            int minVer;
            Response response = new Response { IsSuccess = true };

            try
            {
                IaDetails iaDetails = iaDetailsWrapper.IaDetails;
                string maxVersion = iaDetails.MaxVersion;
                string minVersion = iaDetails.MinVersion;
                // int.Parse throws on null, empty or non-numeric text; the catch turns any such
                // exception into an ERR5035 failure instead of letting it escape.
                maxVer = int.Parse(maxVersion);
                minVer = int.Parse(minVersion);
            }
            catch (Exception ex)
            {
                Logger.Info("An exception occured getting the IA version numbers: " + ex.Message);
                response.IsSuccess = false;
                response.ErrorMessage = ConstantStrings.ERR5035_MESSAGE;
                return response;
            }

            // IaSpringCheckDetails is dereferenced without a null test, unlike the IA details
            // checked earlier.
            IaSpringCheckDetails iaSpringCheck = iaDetailsWrapper.IaSpringCheckDetails;
            string springCheckStatus = iaSpringCheck.Status;
            string springCheckLocked = iaSpringCheck.Locked;

            //Broken spring check might be on
            if (springCheckStatus == ConstantStrings.SPRING_CHECK_ON)
            {
                // When the setting is locked, or its lock state is unknown, it is left unchanged
                // and validation fails with ERR5035.
                if (springCheckLocked == ConstantStrings.SPRING_CHECK_LOCKED || springCheckLocked == ConstantStrings.SPRING_CHECK_UNKNOWN)
                {
                    Logger.Info("State of broken spring check is unknown.");
                    response.IsSuccess = false;
                    response.ErrorMessage = ConstantStrings.ERR5035_MESSAGE;
                    return response;
                }

                // Passing false asks the platform to turn the spring check off; this happens
                // during validation, before any self-renewal work starts.
                var setSpringCheckResponse = _platformService.SetIASpringCheck(false);
                if (!setSpringCheckResponse.IsSuccess)
                {
                    Logger.Info("ServiceProvider validation failed: failed to set IA spring check.");
                    response.IsSuccess = false;
                    response.ErrorMessage = ConstantStrings.ERR5035_MESSAGE;
                    return response;
                }

                //IA2.2 onwards picks up this change; older versions need a restart.
                if ((maxVer == 2 && minVer >= 2) || (maxVer > 2))
                {
                    Logger.Info("Broken spring check is now off, so run self renew immediately.");
                }
                else
                {
                    Logger.Info("IA1, IA2.0 or IA 2.1 - need to restart IA in order for it to stop the broken spring check..");
                    response.IsSuccess = false;
                    response.ErrorMessage = ConstantStrings.ERR5036_MESSAGE;
                    return response;
                }

            }
            else if (springCheckStatus == ConstantStrings.SPRING_CHECK_OFF)
            {
                Logger.Info("Spring check is already off, so run self renew immediately.");
            }
            else //it's unknown
            {
                // Any status matching neither the on constant nor the off constant fails with
                // ERR5035.
                Logger.Info("SpringCheckStatus is unknown.");
                response.IsSuccess = false;
                response.ErrorMessage = ConstantStrings.ERR5035_MESSAGE;
                return response;
            }
            return response;
        }

    }
}
