using ExternalServices.Adapters;
using ExternalServices.Helper;
using ExternalServices.Model.Certificates;
using ExternalServices.Model.Device;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.Utility;
using CrossCutter;
using NLog;

namespace ExternalServices.CardServices
{
    /// <summary>  A card service. </summary>
    public class CardService
    {
        /// <summary>   The logger. </summary>
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The same adapter is handed to CsrFactory in GenerateCsr, so key pairs and CSRs are made
        /// on this card.
        /// </summary>
        private ISmartCardAdapter _cardAdapter;

        /// <summary>   Initializes a new instance of the ExternalServices.CardServices.CardService class. </summary>
        ///
        /// <param name="card">         The card. </param>
        /// <param name="cardAdapter">  The card adapter. </param>
        public CardService(Card card, ISmartCardAdapter cardAdapter)
        {
            _cardAdapter = cardAdapter;
            // Card is mutable. The factory fills in SerialNumber, Context, Uuid and AuthCertBytes
            // after this object is built.
            Card = card;
        }

        /// <summary>   Gets or sets the card. </summary>
        ///
        /// <value> The card. </value>
        public Card Card { get; set; }


        /// <summary>   Get card serial number. </summary>
        ///
        /// <returns>   The serial number. </returns>
        public DataResponse<string> GetSerialNumber()
        {
            // Each method here follows one pattern. The adapter's response is returned as is,
            // including null if the adapter returns null. This initial instance is returned only
            // when the adapter throws, and then its IsSuccess is false and its other fields keep
            // their defaults. No exception from the adapter reaches the caller.
            DataResponse<string> serialNumberResponse = new DataResponse<string>();

            try
            {
                serialNumberResponse = _cardAdapter.GetSerialNumber();
            }
            catch (System.Exception ex)
            {
                serialNumberResponse.IsSuccess = false;
                Logger.Info("Exception: GetSerialNumber method failed.  Error message is: " + ex.Message);
            }

            return serialNumberResponse;
        }


        /// <summary>   Gets an authentication certificate. </summary>
        ///
        /// <returns>   The authentication certificate. </returns>
        public DataResponse<AuthCertData> GetAuthCertificate( )
        {
            DataResponse<AuthCertData> authCertificateResponse = new DataResponse<AuthCertData>();

            try
            {
                // The organisation filter is fixed here. The CN formatters in CsrFactory write the
                // same O and OU values, so keep them in step if these values change.
                authCertificateResponse = _cardAdapter.GetAuthCertificate( "O=garradex, OU=People");
            }
            catch (System.Exception ex)
            {
                authCertificateResponse.IsSuccess = false;
                Logger.Info("Exception: GetAuthCertificate method failed.  Error message is: " + ex.Message);
            }

            return authCertificateResponse;
        }


        /// <summary>   Validates the user pin described by userPin. </summary>
        ///
        /// <param name="userPin"> The user pin. </param>
        ///
        /// <returns>   A DataResponse&lt;int&gt; </returns>
        public DataResponse<int> ValidateUserPin(string userPin)
        {
            DataResponse<int> response = new DataResponse<int>();

            try
            {
                response = _cardAdapter.ValidateUserPin(userPin);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: ValidateUserPin method failed.  Error message is: " + ex.Message);
            }

            return response;
        }


        /// <summary>   Changes an admin pin. </summary>
        ///
        /// <param name="oldAdminPin">  Old admin pin. </param>
        /// <param name="newAdminPin">  New admin pin. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response ChangeAdminPin(string oldAdminPin, string newAdminPin)
        {
            Response response = new Response();

            try
            {
                response = _cardAdapter.ChangeAdminPin(oldAdminPin, newAdminPin);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: ChangeAdminPin method failed.  Error message is: " + ex.Message);
            }

            return response;
        }


        /// <summary>   Changes an user pin. </summary>
        ///
        /// <param name="oldUserPin">   The old user pin. </param>
        /// <param name="newUserPin">   The new user pin. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response ChangeUserPin(string oldUserPin, string newUserPin)
        {
            Response response = new Response();

            try
            {
                response = _cardAdapter.ChangeUserPin(oldUserPin, newUserPin);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: ChangeUserPin method failed.  Error message is: " + ex.Message);
            }

            return response;

        }


        /// <summary>   Unblock user pin. </summary>
        ///
        /// <param name="adminPin"> The admin pin. </param>
        /// <param name="userPin">  The user pin. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response UnblockUserPin(string adminPin, string userPin)
        {
            Response response = new Response();

            try
            {
                response = _cardAdapter.UnblockUserPin(adminPin, userPin);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: UnblockUserPin method failed.  Error message is: " + ex.Message);
            }

            return response;
        }


        /// <summary>   Deletes the by key container name described by keyContainerName. </summary>
        ///
        /// <param name="userPin">          User pin. </param>
        /// <param name="keyContainerName"> Name of the key container. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response DeleteByKeyContainerName(string userPin, string keyContainerName)
        {
            Response response = new Response();

            try
            {
                response = _cardAdapter.DeleteByKeyContainerName(userPin, keyContainerName);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: DeleteByKeyContainerName method failed.  Error message is: " + ex.Message);
            }

            return response;
        }


        /// <summary>   Deletes all key containers from card. </summary>
        ///
        /// <param name="userPin">  User pin. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response DeleteAllKeyContainersFromCurrentApplet(string userPin)
        {
            Response response = new Response();

            try
            {
                response = _cardAdapter.DeleteAllKeyContainersFromCurrentApplet(userPin);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: DeleteAllKeyContainersFromCurrentApplet method failed.  Error message is: " + ex.Message);
            }

            return response;
        }


        /// <summary>   Generates a CSR for the card. </summary>
        ///
        /// <param name="subjectUuid">      The subject uuid. </param>
        /// <param name="firstName">        The first name. </param>
        /// <param name="lastName">         The last name. </param>
        /// <param name="keySize">          Size of the key. </param>
        /// <param name="userPin">          The user pin. </param>
        /// <param name="appletType">       Type of the applet. </param>
        /// <param name="certificateType">  Type of the certificate. </param>
        /// <param name="renewal">          A flag, if a feature is required to be renewed. </param>
        ///
        /// <returns>   A DataResponse&lt;CsrWrapper&gt; </returns>
        public DataResponse<CsrWrapper> GenerateCsr(string subjectUuid, string firstName, string lastName, uint keySize, string userPin, AppletType appletType, CertificateType certificateType, bool renewal)
        {
            DataResponse<CsrWrapper> response = new DataResponse<CsrWrapper>();
            try
            {
                Logger.Info("GenerateCsr for appletType: " + appletType.ToString() + " and certType: " + certificateType.ToString());
                // A new factory is built on every call, which rebuilds its key-detail map. A
                // certificate type with no entry in that map makes CreateCsr throw, and the catch
                // below turns that into IsSuccess false.
                CsrFactory csrFactory = new CsrFactory(_cardAdapter);
                response = csrFactory.CreateCsr(certificateType, appletType, subjectUuid, firstName, lastName, userPin, keySize, renewal);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: CreateCsr method failed.  Error message is: " + ex.Message);
            }

            return response;
        }


        /// <summary>   Writes a certificate to the card. </summary>
        ///
        /// <param name="certificate">  The certificate. </param>
        /// <param name="renewal">      A flag, if a feature is required to be renewed. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response WriteCertificate(Certificate certificate, bool renewal)
        {
            Response response = new Response();

            try
            {
                // A null certificate throws here and is reported as IsSuccess false, not as an
                // exception.
                Logger.Debug("Certificate type is: " + certificate.CertificateType.ToString() + ", content is: " + certificate.Content);

                // The adapter receives the reformatted content, not certificate.Content as given.
                string certificateContentForSmartCard = CertificateUtility.FormatCertificateContentForSmartCard(certificate.Content);
                Logger.Debug("After formatting for importing to card, certificate content is: " + certificateContentForSmartCard);

                // The certificate type is passed as its enum name string.
                response = _cardAdapter.ImportCertificate(certificateContentForSmartCard, certificate.KeyContainerName, certificate.UserPin, certificate.CertificateType.ToString(), renewal);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: ImportCertificate method failed.  Error message is: " + ex.Message);
            }

            return response;
        }


        /// <summary>   Determines if card is blank. </summary>
        ///
        /// <returns>   A DataResponse&lt;bool&gt; </returns>
        public DataResponse<bool> IsCardBlank()
        {
            DataResponse<bool> response = new DataResponse<bool>();

            try
            {
                response = _cardAdapter.IsCardBlank();
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: IsCardBlank method failed.  Error message is: " + ex.Message);
            }

            return response;

        }


        /// <summary>   Determines if valid smartcard content type exists. </summary>
        ///
        /// <returns>   A DataResponse&lt;bool&gt; </returns>
        public DataResponse<bool> IsCardContentValid()
        {
            DataResponse<bool> response = new DataResponse<bool>();

            try
            {
                response = _cardAdapter.IsCardContentValid();
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: IsCardContentValid method failed.  Error message is: " + ex.Message);
            }

            return response;
        }


        /// <summary>   Lock smartcard. </summary>
        ///
        /// <returns>   A Response. </returns>
        public Response LockSmartcard()
        {
            Response response = new Response();

            try
            {
                response = _cardAdapter.LockSmartcard();
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: LockSmartcard method failed.  Error message is: " + ex.Message);
            }

            return response;
        }


        /// <summary>   Sets an active applet. </summary>
        ///
        /// <param name="appletType">   Type of the applet. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response SetActiveApplet(AppletType appletType)
        {
            Response response = new Response();

            try
            {
                response = _cardAdapter.SetActiveApplet(appletType);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: SetActiveApplet method failed.  Error message is: " + ex.Message);
            }

            return response;
        }


        /// <summary>   Formats the smartcard. </summary>
        ///
        /// <param name="userPin">  The user pin. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response FormatCard(string userPin)
        {
            Response response = new Response();

            try
            {
                response = _cardAdapter.FormatCard(userPin);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: FormatCard method failed.  Error message is: " + ex.Message);
            }

            return response;

        }


        /// <summary>   Clears the cache. </summary>
        ///
        /// <param name="userPin">  The user pin. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response ClearCache(string userPin)
        {
            Response response = new Response();

            try
            {
                response = _cardAdapter.ClearCache(userPin);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: ClearCache method failed.  Error message is: " + ex.Message);
            }

            return response;
        }


        /// <summary>   GEMALTO HEAL card. </summary>
        ///
        /// <param name="userPin">  The user pin. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response GemHeal(string userPin)
        {
            Response response = new Response();

            try
            {
                // This forwards to HealCard on the adapter.
                response = _cardAdapter.HealCard(userPin);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: GemHeal method failed.  Error message is: " + ex.Message);
            }

            return response;
        }


        /// <summary>   Gets piv card context. </summary>
        ///
        /// <returns>   The piv card context. </returns>
        public DataResponse<byte[]> GetPivCardContext()
        {
            DataResponse<byte[]> contextResponse = new DataResponse<byte[]>();

            try
            {
                // The bytes are returned raw. CardServiceProviderFactory is where they are
                // Base64-encoded.
                contextResponse = _cardAdapter.GetPivCardContext();
            }
            catch (System.Exception ex)
            {
                contextResponse.IsSuccess = false;
                Logger.Info("Exception: GemPivCardContext method failed.  Error message is: " + ex.Message);
            }

            return contextResponse;
        }


        /// <summary>   Unblock piv user pin. </summary>
        ///
        /// <param name="adminPin">     The admin pin. </param>
        /// <param name="newUserPin">   The new user pin. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response UnblockPivUserPin(byte[] adminPin, byte[] newUserPin)
        {
            Response response = new Response();

            try
            {
                // The PIV PIN methods take raw byte arrays, while the other PIN methods take
                // strings.
                response = _cardAdapter.UnblockPivUserPin(adminPin, newUserPin);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: UnblockPivUserPin method failed.  Error message is: " + ex.Message);
            }

            return response;
        }


        /// <summary>   Changes a piv admin pin. </summary>
        ///
        /// <param name="oldAdminPin">  The old admin pin. </param>
        /// <param name="newAdminPin">  The new admin pin. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response ChangePivAdminPin(byte[] oldAdminPin, byte[] newAdminPin)
        {
            Response response = new Response();

            try
            {
                response = _cardAdapter.ChangePivAdminPin(oldAdminPin, newAdminPin);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: ChangePivAdminPin method failed.  Error message is: " + ex.Message);
            }

            return response;
        }


        /// <summary>   Move piv reserved content. </summary>
        ///
        /// <param name="userPin">    The user pin. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response MovePivReservedContent(string userPin)
        {
            Response response = new Response();

            try
            {
                response = _cardAdapter.MovePivReservedContent(userPin);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info("Exception: MovePivReservedContent method failed.  Error message is: " + ex.Message);
            }

            return response;
        }


        /// <summary>   Converts this object to a string. </summary>
        ///
        /// <returns>   This object as a string. </returns>
        public override string ToString()
        {
            return ToStringUtility.ConvertToString( this);
        }
    }
}
