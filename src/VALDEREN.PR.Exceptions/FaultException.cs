using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VALDEREN.PR.Exceptions
{
    /// <summary>
    /// A PR fault: one of the PRxxxxx codes of <see cref="ExceptionMessages"/> and its text.
    /// On the wire it is only its code and message.
    /// </summary>
    [JsonConverter(typeof(FaultExceptionJsonConverter))]
    public class FaultException : Exception
    {
        public string Code { get; set; }

        /// <summary>
        /// new hides Exception.Message, so reading it through an Exception reference gives the base
        /// message, not this one.
        /// </summary>
        public new string Message { get; set; }
    }

    public class FaultExceptionJsonConverter : JsonConverter<FaultException>
    {
        /// <summary>
        /// Faults are only written; deserializing one throws NotSupportedException.
        /// </summary>
        public override FaultException Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => throw new NotSupportedException();

        public override void Write(Utf8JsonWriter writer, FaultException value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            // Names follow the serializer's naming policy; for example, camelCase writes "code"
            // and "message".
            writer.WriteString(options.PropertyNamingPolicy?.ConvertName("Code") ?? "Code", value.Code);
            writer.WriteString(options.PropertyNamingPolicy?.ConvertName("Message") ?? "Message", value.Message);
            writer.WriteEndObject();
        }
    }
}
