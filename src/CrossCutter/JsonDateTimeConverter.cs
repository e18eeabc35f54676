/*
 * Newtonsoft converter for DateTime and DateTime? that accepts several date shapes on read and
 * always writes the compact date-only form.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace CrossCutter
{
    /// <summary>
    /// Reads the CMS back-end's dates: "yyyyMMdd" (as the client writes them), "yyyyMMddHHmmss",
    /// "yyyy-MM-dd HH:mm:ss.f", ISO 8601, or milliseconds since 1970 (UTC). Writes "yyyyMMdd".
    /// </summary>
    public class JsonDateTimeConverter : JsonConverter
    {
        private static readonly string[] Formats = { "yyyyMMdd", "yyyyMMddHHmmss", "yyyy-MM-dd HH:mm:ss.FFF", "yyyy-MM-dd" };

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    // A non-nullable target cannot hold null, so it gets default(DateTime)
                    // instead.
                    return objectType == typeof(DateTime) ? (object)default(DateTime) : null;
                case JsonToken.Date:
                    return (DateTime)reader.Value;
                case JsonToken.Integer:
                    // Integers count milliseconds from the Unix epoch: 86400000 gives one day
                    // after the epoch, with UTC kind.
                    return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(Convert.ToInt64(reader.Value));
                case JsonToken.String:
                    var text = ((string)reader.Value).Trim();
                    if (text.Length == 0)
                    {
                        return objectType == typeof(DateTime) ? (object)default(DateTime) : null;
                    }
                    // Each listed format is tried in turn; FFF takes zero to three fraction
                    // digits, so both "…:05" and "…:05.12" match the third format.
                    if (DateTime.TryParseExact(text, Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                    {
                        return exact;
                    }
                    // Anything else goes through the general parser; RoundtripKind keeps a
                    // trailing Z as UTC, and unparseable text throws FormatException.
                    return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                default:
                    throw new JsonSerializationException($"Unexpected token {reader.TokenType} for a date.");
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Only the date part is written, so any time of day is lost on a round trip.
            writer.WriteValue(((DateTime)value).ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        }
    }
}
