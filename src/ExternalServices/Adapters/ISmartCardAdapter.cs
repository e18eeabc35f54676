using ExternalServices.Model.Certificates;
using ExternalServices.Model.Device;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using HSWinSCard;

namespace ExternalServices.Adapters
{
    /// <summary>
    /// Members act on the card behind the reader attributes given to ISmartCardAdapterFactory, and
    /// none takes a reader argument. The PIV-only members take PINs as byte arrays, while the rest
    /// take strings. CreateKeyPairAndCsr and ImportCertificate share the keyContainerName, userPin,
    /// certificateType and renewal parameters. GetCardHardwareDetails returns its result directly
    /// rather than in a DataResponse, so it carries no response status.
    /// </summary>
    public interface ISmartCardAdapter
    {
        /// <summary>
        /// This function returns the card hardware details
        /// </summary>
        CardHardwareDetails GetCardHardwareDetails();

        /// <summary>
        /// This method returns the serial number
        /// </summary>
        DataResponse<string> GetSerialNumber();

        /// <summary>
        /// This method allows user to read authentication certificate from smart card
        /// </summary>
        DataResponse<AuthCertData> GetAuthCertificate(string distinguishedName);

        /// <summary>
        /// This method returns the remaining attempts of the User PIN
        /// </summary>
        DataResponse<int> ValidateUserPin(string userPin);

        /// <summary>
        /// This method allows user to change admin pin
        /// </summary>
        Response ChangeAdminPin(string oldAdminPin, string newAdminPin);

        /// <summary>
        /// This method allows user to change user pin
        /// </summary>
        Response ChangeUserPin(string oldUserPin, string newUserPin);

        /// <summary>
        /// This method allows user to unblock user pin
        /// </summary>
        Response UnblockUserPin(string adminPin, string userPin);

        /// <summary>
        /// This method allows user to create a key pair and a CSR
        /// </summary>
        DataResponse<string> CreateKeyPairAndCsr(string keyContainerName,
            string userPin, string certificateType, uint keySize, string cdn, bool renewal);

        /// <summary>
        /// This method import certificate
        /// </summary>
        Response ImportCertificate(string certificate, string keyContainerName,
            string userPin, string certificateType, bool renewal);

        /// <summary>
        /// This method deletes all key containers from current applet
        /// </summary>
        Response DeleteAllKeyContainersFromCurrentApplet(string userPin);

        /// <summary>
        /// This method deletes key container by key container name
        /// </summary>
        Response DeleteByKeyContainerName(string userPin, string keyContainerName);

        /// <summary>
        /// This method check if the card is blank
        /// </summary>
        DataResponse<bool> IsCardBlank();

        /// <summary>
        /// This method checks if the card content is valid during card healing
        /// </summary>
        DataResponse<bool> IsCardContentValid();

        /// <summary>
        /// This method locks the smart card
        /// </summary>
        Response LockSmartcard();

        /// <summary>
        /// This method sets active applet of the card
        /// </summary>
        Response SetActiveApplet(AppletType appletType);

        /// <summary>
        /// This method formats the card
        /// </summary>
        Response FormatCard(string userPin);

        /// <summary>
        /// This method removes all complete containers from the card cache
        /// </summary>
        Response ClearCache(string userPin);

        /// <summary>
        /// This method heals the card
        /// </summary>
        Response HealCard(string userPin);

        /// <summary>
        /// This method returns the card context together with driver info
        /// </summary>
        DataResponse<byte[]> GetPivCardContext();

        /// <summary>
        /// This method unblocks the user pin of the PIV card
        /// For PIV only
        /// </summary>
        Response UnblockPivUserPin(byte[] adminPin, byte[] newUserPin);

        /// <summary>
        /// This method changes the admin of the PIV card
        /// For PIV only
        /// </summary>
        Response ChangePivAdminPin(byte[] oldAdminPin, byte[] newAdminPin);

        /// <summary>
        /// This method moves the miscellaneous content from the .NET container to the OT container
        /// Updates the DataGuard object as well
        /// For PIV only
        /// </summary>
        Response MovePivReservedContent(string userPin);
    }
}
