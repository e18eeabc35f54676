using CMSPlatformMethods;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;

namespace ExternalServices.Adapters.Platform
{
    /// <summary>
    /// IA details come back as a raw string here, while IPlatformService returns an
    /// IaDetailsWrapper. Middleware details come back as DetectedMiddlewares here, while the
    /// service returns only a Response.
    /// </summary>
    public interface IPlatformAdapter
    {
        /// <summary>
        /// Provides IA Platform details
        /// </summary>
        DataResponse<string> GetIADetails();

        /// <summary>
        /// Sets IA Spring Check
        /// </summary>
        /// <param name="springCheck"> IA Spring Check Value</param>
        Response SetIASpringCheck(bool springCheck);

        /// <summary>
        /// Get all middlwares details installed
        /// </summary>
        DataResponse<DetectedMiddlewares> GetAllMiddlewareDetails();

        /// <summary>
        /// Sets the Series 8 Enrollment mode
        /// </summary>
        Response SetSeries8EnrollmentMode(AppletType series8EnrollmentMode);
    }
}
