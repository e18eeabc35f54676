// Stand-in for the vendor library CMSPlatformMethods (Identity Agent details and spring check, installed middleware
// detection, the minidriver's registry switches). It keeps the platform in platform/ of the simulated devices folder:
//   platform/ia.json           {"ia":{"name","minVersion","maxVersion"},"springCheck":{"status","locked","cmsSet"},
//                               "os":{"hasRebooted"}}   (the Identity Agent's answer; the spring check writes status)
//   platform/middlewares.json  {"OTMiddleware":{"Detected":"true","BuildNo":"300",...}, "GemaltoMiddleware":{...}, ...}
//   platform/registry.json     {"<key path>":{"<value name>":<dword>}}   (the HKLM values written)
using System.Collections.Generic;
using System.IO;
using HSUtils;
using HSWinSCard;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CMSPlatformMethods
{
    public enum PlatformEnrollmentMode
    {
        agile,
        compat,
        unknown
    }

    public class MiddlewareDetails
    {
        public string Detected { get; set; }
        public string Exception { get; set; }
        public string Name { get; set; }
        public string DisplayVersion { get; set; }
        public string BuildNo { get; set; }
    }

    public class DetectedMiddlewares
    {
        public Dictionary<string, MiddlewareDetails> Middlewares { get; set; } = new Dictionary<string, MiddlewareDetails>();
    }

    public static class PlatformMethods
    {
        private static readonly object FileLock = new object();

        private static string PlatformFile(string name) => Path.Combine(SimulatedDevices.Folder, "platform", name);

        public static CommonReturnCode GetIADetails(out string iaDetailsJson)
        {
            iaDetailsJson = null;
            string path = PlatformFile("ia.json");
            if (!File.Exists(path)) return CommonReturnCode.NOT_FOUND;
            iaDetailsJson = File.ReadAllText(path);
            return CommonReturnCode.SUCCESS;
        }

        public static CommonReturnCode SetIASpringCheck(bool on)
        {
            lock (FileLock)
            {
                string path = PlatformFile("ia.json");
                if (!File.Exists(path)) return CommonReturnCode.NOT_FOUND;
                JObject ia = JObject.Parse(File.ReadAllText(path));
                if (!(ia["springCheck"] is JObject springCheck)) ia["springCheck"] = springCheck = new JObject();
                springCheck["status"] = on ? "on" : "off";
                File.WriteAllText(path, ia.ToString());
                return CommonReturnCode.SUCCESS;
            }
        }

        public static CommonReturnCode GetDetectedMiddlewares(out DetectedMiddlewares detected)
        {
            detected = new DetectedMiddlewares();
            string path = PlatformFile("middlewares.json");
            if (File.Exists(path))
                detected.Middlewares = JsonConvert.DeserializeObject<Dictionary<string, MiddlewareDetails>>(File.ReadAllText(path))
                                       ?? detected.Middlewares;
            return CommonReturnCode.SUCCESS;
        }

        /// <summary>Writes a DWORD value under HKEY_LOCAL_MACHINE.</summary>
        public static CommonReturnCode SetLocalMachineDword(string keyPath, string valueName, int value)
        {
            lock (FileLock)
            {
                string path = PlatformFile("registry.json");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                JObject registry = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
                if (!(registry[keyPath] is JObject key)) registry[keyPath] = key = new JObject();
                key[valueName] = value;
                File.WriteAllText(path, registry.ToString());
                return CommonReturnCode.SUCCESS;
            }
        }
    }
}
