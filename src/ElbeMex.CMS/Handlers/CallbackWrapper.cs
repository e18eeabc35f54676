/*
 * Forwards progress and result notifications to a CmsHub instance: Attach stores the hub, and
 * every other method passes its arguments unchanged to the hub method of the same name. Attach
 * must be called before any notification, because the hub field starts out null and each
 * forwarding method dereferences it without a check.
 */
using System.Collections.Generic;
using ExternalServices.Model.Responses;

namespace ElbeMex.CMS.Handlers
{
    public class CallbackWrapper : ICallbackWrapper
    {
        /// <summary>
        /// Set only by Attach; calling Attach again replaces the hub for all later notifications.
        /// </summary>
        private CmsHub _cmsHub;

        public void Attach(CmsHub hub)
        {
            _cmsHub = hub;
        }

        public void ClientUpdate(CmsProcessStatus status)
        {
            _cmsHub.ClientUpdate(status);
        }

        public void PrinterListUpdate(List<string> printerList)
        {
            _cmsHub.PrinterListUpdate(printerList);
        }

        public void SetPrinterDetailsUpdate(string message)
        {
             _cmsHub.SetPrinterDetailsUpdate(message);
        }

        public void SetPrinterDetailsForIssueAndPrintUpdate(string message)
        {
            _cmsHub.SetPrinterDetailsForIssueAndPrintUpdate(message);
        }

        public void FeedSmartCardInPrinterUpdate(string message)
        {
            _cmsHub.FeedSmartCardInPrinterUpdate(message);
        }

        public void SubjectCardDetailsUpdate(string message)
        {
            _cmsHub.SubjectCardDetailsUpdate(message);
        }

        public void SubjectCardDataForManageSmartcard(string message)
        {
            _cmsHub.SubjectCardDataForManageSmartcard(message);
        }

        public void SelfServiceClientUpdate(CmsProcessStatus status, string certificate)
        {
            _cmsHub.SelfServiceClientUpdate(status, certificate);
        }

        public void ValidateForRenewUpdate(string message)
        {
            _cmsHub.ValidateForRenewUpdate(message);
        }
    }
}
