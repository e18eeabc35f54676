using ExternalServices.Model.Platform;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;

namespace ExternalServices.PlatformServices
{
    /// <summary>
    /// GetAllMiddlewareDetails returns only a status, unlike the adapter's
    /// DataResponse&lt;DetectedMiddlewares&gt;. The middleware state this interface exposes is the
    /// four flags below. They have public setters, so any holder of the service can change them.
    /// </summary>
    public interface IPlatformService
    {
       
        /// <summary>
        /// Provides the IA details
        /// </summary>
        DataResponse<IaDetailsWrapper> GetIADetails();

        /// <summary>
        /// Sets the IA Spring Check
        /// </summary>
        Response SetIASpringCheck(bool springCheck);
        
        /// <summary>
        /// Sets the Series 8 Enrollment mode
        /// </summary>
        Response SetSeries8EnrollmentMode(AppletType series8Applet);
        /// <summary>
        /// Gets all middleware details
        /// </summary>
        Response GetAllMiddlewareDetails();
        
        

        #region VARIABLES

        /// <summary>
        /// Indicates that the GEM middleware is installed on the host machine
        /// </summary>
        bool IsGemMiddlewareInstalled { get; set; }

        /// <summary>
        /// Indicates that the OberThur middleware is installed on the host machine
        /// </summary>
        bool IsOTMiddlewareInstalled { get; set; }

        /// <summary>
        /// Indicates that the PIV middleware is installed on the host machine
        /// </summary>
        bool IsPIVMiddlewareInstalled { get; set; }

        /// <summary>
        /// Indicates that the OberThur middleware is the latest version
        /// </summary>
        bool IsOTLatestMiddlewareVersion { get; set; }

        #endregion
    }
}
