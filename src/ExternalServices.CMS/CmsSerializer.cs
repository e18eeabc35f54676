/*
 * Converts CmsData to JSON, writing dates as yyyyMMdd, and parses reply JSON into the requested
 * type using JsonDateTimeConverter.
 */
using Newtonsoft.Json;
using ExternalServices.Model.CmsData;
using CrossCutter;
using NLog;

namespace ExternalServices.CMS
{
    public class CmsSerializer : ICmsSerializer
    {
        #region Fields
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings { DateFormatString = "yyyyMMdd" };
        #endregion

        #region Methods
        public string SerializeCmsRequest(CmsData request)
        {
            return JsonConvert.SerializeObject(request, SerializerSettings);
        }

        public TResponse DeserializeCmsResponse<TResponse>(string responseString) where TResponse : class, new()
        {
            // An empty or null reply yields null instead of a parse error, which
            // Cms.RetrieveCertificate handles with its null-conditional check.
            if (string.IsNullOrEmpty(responseString))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<TResponse>(responseString, new JsonDateTimeConverter());
        }
        #endregion

    }
}
