using Diagnostics.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Diagnostics.Providers
{
    public class CMSFileAnalyticsDataProvider : IAnalyticsDataProvider
    {
        public string Category => "CMS_Files";

        public Task<Dictionary<string, object>> GetData()
        {
            var localProgramData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace("Roaming", "");
            string cmsFileLocation = Path.Combine(Path.Combine(localProgramData, "local"), @"TELVAZA\CMS\spine\");

            string[] cmsFiles = Directory.GetFiles(cmsFileLocation);

            return Task.FromResult(cmsFiles.ToDictionary<string, string, object>((file) => Path.GetFileNameWithoutExtension(file), (file) => FileHelper.GetFileVersion(file)));
        }
    }
}
