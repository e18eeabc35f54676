/*
 * Wraps System.Net request creation and I/O, so Cms reaches the network only through these three
 * calls.
 */
using System.Net;
using System.IO;
using NLog;


namespace ExternalServices.CMS
{
    public class WebRequestFactory : IWebRequestFactory
    {
        #region Fields
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();






        #endregion

        #region Constructors
        public WebRequestFactory()
        {
        }

        #endregion

        #region Methods
        public HttpWebRequest Create(string uriString)
        {
            // The cast throws InvalidCastException for URI schemes that do not produce an
            // HttpWebRequest.
            return (HttpWebRequest)WebRequest.Create(uriString);
        }

        public Stream GetRequestStream(HttpWebRequest httpRequest)
        {
            return httpRequest.GetRequestStream();
        }

        public TextReader GetResponseStream(HttpWebRequest httpRequest)
        {
            // GetResponse throws WebException on error status codes, so only successful bodies are
            // read.
            return new StreamReader(((HttpWebResponse)httpRequest.GetResponse()).GetResponseStream());
        }
    }
    #endregion


}
