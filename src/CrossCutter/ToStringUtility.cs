using Newtonsoft.Json;

namespace CrossCutter
{
    public static class ToStringUtility
    {
        /// <summary>
        /// Ignore skips a member that would loop back to an object already being written, instead
        /// of throwing on the cycle.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        /// <summary>The object's type name followed by its public members as JSON, for the logs.</summary>
        public static string ConvertToString(this object value)
        {
            return value == null ? "null" : value.GetType().Name + JsonConvert.SerializeObject(value, Settings);
        }
    }
}
