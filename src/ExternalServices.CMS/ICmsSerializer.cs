using ExternalServices.Model.CmsData;

namespace ExternalServices.CMS
{
    /// <summary>
    ///     Defines a CMS serializer
    /// </summary>
    public interface ICmsSerializer
    {
        /// <summary>
        ///     Deserializes the card state response.
        /// </summary>
        /// <typeparam name="TResponse">The type of response.</typeparam>
        /// <param name="responseString">The response string.</param>
        TResponse DeserializeCmsResponse<TResponse>(string responseString) where TResponse : class, new();

        /// <summary>
        ///     Serializes a CMS request.
        /// </summary>
        /// <param name="request">The request user state.</param>
        string SerializeCmsRequest(CmsData request);
    }
}           // end namespace ExternalServices.CMS
