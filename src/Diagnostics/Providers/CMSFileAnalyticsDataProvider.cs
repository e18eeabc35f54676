/*
 * Lists the files in a fixed folder under the user's local application data and maps each file's
 * name, without extension, to its file version; a missing folder gives an empty result.
 */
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

            string[] cmsFiles = Directory.Exists(cmsFileLocation) ? Directory.GetFiles(cmsFileLocation) : new string[0];

            // Files sharing a base name, such as a.dll and a.exe, collapse to one key "a", valued
            // from the first file listed.
            return Task.FromResult(cmsFiles.GroupBy(Path.GetFileNameWithoutExtension).ToDictionary<IGrouping<string, string>, string, object>((files) => files.Key, (files) => FileHelper.GetFileVersion(files.First())));
        }
    }
}
