// Stands in for the vendor HSUtils library: the text of an enum value from its [TaltaRen.StringValue] attribute.
using System;
using System.Linq;
using System.Reflection;
using TaltaRen;

namespace HSUtils
{
    public static class EnumExtensions
    {
        /// <summary>The [StringValue] text of the value (of any of its names), else its name.</summary>
        public static string ToStringValue(this Enum value)
        {
            var attribute = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => Equals(f.GetValue(null), value))
                .Select(f => f.GetCustomAttribute<StringValueAttribute>())
                .FirstOrDefault(a => a != null);
            return attribute?.Value ?? value.ToString();
        }
    }
}
