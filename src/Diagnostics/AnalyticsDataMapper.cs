using System;
using System.Collections.Generic;
using Diagnostics.Models;

namespace Diagnostics
{
    /// <summary>
    /// Maps what <see cref="Analytics.GetData"/> collects (category → the provider's values) to <see cref="AnalyticsData"/>,
    /// by name: category and key names are the property names, except Operating_System (OperatingSystem, its Build_Number
    /// is Build) and GARRADEX_Credential_Management (NHS_Credential_Management). Categories with no property (CMS_Files)
    /// and those whose provider failed are left out; a value that is not a bool reads as false for a bool property.
    /// </summary>
    public static class AnalyticsDataMapper
    {
        public static AnalyticsData ToAnalyticsData(Dictionary<string, object> data)
        {
            // Renames work on a copy, so the caller's dictionary is left unchanged.
            var named = new Dictionary<string, object>(data);

            Rename(named, "GARRADEX_Credential_Management", nameof(AnalyticsData.NHS_Credential_Management));

            // The rename only happens when the section is a string-keyed dictionary. Other shapes
            // reach Map under the old name, or not at all.
            if (named.TryGetValue("Operating_System", out var os) && os is IDictionary<string, object> osValues)
            {
                var values = new Dictionary<string, object>(osValues);
                Rename(values, "Build_Number", nameof(Models.OperatingSystem.Build));
                named[nameof(AnalyticsData.OperatingSystem)] = values;
            }

            return (AnalyticsData)Map(typeof(AnalyticsData), named);
        }

        /// <summary>
        /// An existing entry under the new name is overwritten.
        /// </summary>
        private static void Rename(Dictionary<string, object> values, string from, string to)
        {
            if (values.TryGetValue(from, out var value))
            {
                values.Remove(from);
                values[to] = value;
            }
        }

        private static object Map(Type type, object section)
        {
            // A section that is not a dictionary maps to null, so the property stays null.
            if (!(section is IDictionary<string, object> values))
            {
                return null;
            }

            // Every mapped type needs a public parameterless constructor.
            var result = Activator.CreateInstance(type);

            foreach (var property in type.GetProperties())
            {
                // Missing or null values leave the property at its default.
                if (!values.TryGetValue(property.Name, out var value) || value == null)
                {
                    continue;
                }

                if (property.PropertyType == typeof(bool))
                {
                    // Only a real bool true sets true. The string "true" reads as false.
                    property.SetValue(result, value is bool flag && flag);
                }
                else if (property.PropertyType == typeof(string))
                {
                    property.SetValue(result, Convert.ToString(value));
                }
                else
                {
                    // Any other property type is treated as a nested section and mapped the same
                    // way.
                    property.SetValue(result, Map(property.PropertyType, value));
                }
            }

            return result;
        }
    }
}
