using System;
using System.Configuration;
using NLog;

namespace CrossCutter
{
    /// <summary>
    /// Reads the shipped settings from the host's configuration file (appSettings).
    /// A missing setting reads as null, 0 or false.
    /// </summary>
    public class ConfigReader
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public string GetString(ConfigurationKeys key)
        {
            // The appSettings key is the enum member's name.
            var value = ConfigurationManager.AppSettings[key.ToString()];

            if (value == null)
            {
                Logger.Warn($"Setting {key} is not configured.");
            }

            return value;
        }

        /// <summary>
        /// A missing setting gives 0 or false. Empty or non-numeric, non-boolean text throws
        /// FormatException.
        /// </summary>
        public int GetInt32(ConfigurationKeys key)
        {
            return Convert.ToInt32(GetString(key));
        }

        public bool GetBool(ConfigurationKeys key)
        {
            return Convert.ToBoolean(GetString(key));
        }
    }
}
