using System.IO;
using System.Net;

namespace ExternalServices.CMS
{
    /// <summary>
    /// The interface for creating HttpWebRequests and working with results
    /// </summary>
    public interface IWebRequestFactory
    {
        /// <summary>
        ///     Creates the specified URI string.
        /// </summary>
        /// <param name="uriString">The URI string.</param>
        HttpWebRequest Create(string uriString);

        /// <summary>
        ///     Gets the request stream.
        /// </summary>
        /// <param name="httpRequest">The HTTP request.</param>
        Stream GetRequestStream(HttpWebRequest httpRequest);

        /// <summary>
        ///     Gets the response stream.
        /// </summary>
        /// <param name="httpRequest">The HTTP request.</param>
        TextReader GetResponseStream(HttpWebRequest httpRequest);
    }     // end IWebRequestFactory interface
}         // end ExternalServices.CMS namespace
