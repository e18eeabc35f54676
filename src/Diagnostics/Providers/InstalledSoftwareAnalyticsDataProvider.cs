/*
 * Exposes one display name's entry in the installed-software index as a provider; for example,
 * "Foo Bar" reports under category "Foo_Bar" unless an explicit category is given.
 */
using Diagnostics.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Diagnostics.Providers
{
    public class InstalledSoftwareAnalyticsDataProvider : IAnalyticsDataProvider
    {
        private readonly string _softwareName;
        private readonly string _categoryName;

        public InstalledSoftwareAnalyticsDataProvider(string softwareName, string categoryName = null)
        {
            if (string.IsNullOrWhiteSpace(softwareName))
            {
                throw new ArgumentException("Software name must be provided", nameof(softwareName));
            }

            _softwareName = softwareName;
            _categoryName = categoryName;
        }

        public string Category => _categoryName ?? _softwareName.Replace(' ', '_');

        public Task<Dictionary<string, object>> GetData()
        {
            // Returns the index's cached dictionary itself, or a new { Is_Installed = false } when
            // the name is unknown.
            return InstalledSoftware.GetSoftwareDetails(_softwareName);
        }
    }
}
