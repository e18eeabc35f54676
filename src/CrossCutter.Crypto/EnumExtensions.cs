/*
 * Turns an enum member into readable text through its StringValue attribute.
 */
using System;
using System.Reflection;
using TaltaRen;

namespace CrossCutter.Crypto
{
    public static class EnumExtensions
    {
        /// <summary>The member's [StringValue] text, else its name.</summary>
        public static string ToStringValue(this Enum value)
        {
            // An undefined value has no field of that name, so its plain ToString text is
            // returned.
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<StringValueAttribute>()?.Value ?? value.ToString();
        }
    }
}
