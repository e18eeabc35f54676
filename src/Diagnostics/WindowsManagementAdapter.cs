/*
 * Reads property values from the first instance of a WMI class named by a resource constant,
 * querying WMI once per adapter on first use and returning values as strings.
 */
using System;
using System.Management;
using Diagnostics.Abstractions;
using Diagnostics.Resources;

namespace Diagnostics
{
    public class WindowsManagementAdapter : IWindowsManagementAdapter
    {
        private Lazy<ManagementBaseObject> _managementBaseObject = new Lazy<ManagementBaseObject>(() =>
        {
            return GetManagementBaseObject(Constants.ManagementOS_Windows);
        });

        private static ManagementBaseObject GetManagementBaseObject(string managementResourceKey)
        {
            using var managementClass = new ManagementClass(managementResourceKey);
            using var managementInstances = managementClass.GetInstances();
            using var managementClassEnumerator = managementInstances.GetEnumerator();

            if (!managementClassEnumerator.MoveNext())
            {
                // An empty instance list fails here; Lazy caches that exception, so every later
                // read on this adapter rethrows it.
                throw new InvalidOperationException("Unable to get instance of management class");
            }

            return managementClassEnumerator.Current;
        }

        public string GetManagementValue(string key)
        {
            var value = _managementBaseObject.Value.GetPropertyValue(key);

            // A null property converts to "", so absent values come back empty; an unknown
            // property name makes GetPropertyValue throw.
            if (Convert.ToString(value) is null)
            {
                return string.Empty;
            }

            return Convert.ToString(value);
        }
    }
}
