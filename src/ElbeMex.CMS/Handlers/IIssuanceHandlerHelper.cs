/*
 * Runs card issuance once its blank card, callback wrapper and layout are set.
 */
using ExternalServices.CardServices;
using ExternalServices.Model.Types;

namespace ElbeMex.CMS.Handlers
{
    public interface IIssuanceHandlerHelper
    {
        /// <summary>
        /// Passing true also prints the card; IssueHandler passes false.
        /// </summary>
        void RunIssuance(bool issueAndPrint);
        void RunIssuanceForRepair();
        CardService BlankCardService { set; }
        ICallbackWrapper CallbackWrapper { set; }
        string CardLayout { set; }
        void SetupBackEndCmsData (BackEndOpType backEndOpType);
    }
}
