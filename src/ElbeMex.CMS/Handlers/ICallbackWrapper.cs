/*
 * Pushes process progress, printer and card details back to the connected client. Each method
 * sends one kind of update.
 */
using System.Collections.Generic;
using ExternalServices.Model.Responses;

namespace ElbeMex.CMS.Handlers
{
	public interface ICallbackWrapper
	{
        void ClientUpdate(CmsProcessStatus status);
        void PrinterListUpdate(List<string> printerList);
        void SetPrinterDetailsUpdate(string message);
        void SetPrinterDetailsForIssueAndPrintUpdate(string message);
        void FeedSmartCardInPrinterUpdate(string message);
        void SubjectCardDetailsUpdate(string message);
        void SubjectCardDataForManageSmartcard(string message);
        void SelfServiceClientUpdate(CmsProcessStatus status, string certificate = "");
        void ValidateForRenewUpdate(string message);
        /// <summary>
        /// Binds the wrapper to the hub that it uses to reach the client.
        /// </summary>
        void Attach(CmsHub hub);
	}
}
