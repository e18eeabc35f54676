// Stands in for the vendor HSUtils library loading (kernel32 LoadLibrary/FreeLibrary/GetProcAddress) on Mono/Linux:
// dlopen/dlsym/dlclose. As Mono does for DllImport, a name is first translated through the <dllmap> entries of the
// .config beside this assembly and looked up in the assembly's folder.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace HSUtils
{
    public static class Utilities
    {
        private const int RTLD_NOW = 2;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport("libdl.so.2")]
        private static extern int dlclose(IntPtr handle);

        public static IntPtr loadLibrary(string libraryName)
        {
            string folder = Path.GetDirectoryName(typeof(Utilities).Assembly.Location);
            string target = libraryName;
            string config = typeof(Utilities).Assembly.Location + ".config";
            if (File.Exists(config))
            {
                var map = XDocument.Load(config).Descendants("dllmap")
                    .FirstOrDefault(e => string.Equals((string)e.Attribute("dll"), libraryName, StringComparison.OrdinalIgnoreCase));
                if (map != null) target = (string)map.Attribute("target");
            }
            IntPtr handle = dlopen(Path.Combine(folder, target), RTLD_NOW);
            return handle != IntPtr.Zero ? handle : dlopen(target, RTLD_NOW);
        }

        public static CommonReturnCode freeLibrary(IntPtr module)
        {
            if (module == IntPtr.Zero) return CommonReturnCode.INVALID_HANDLE;
            return dlclose(module) == 0 ? CommonReturnCode.SUCCESS : CommonReturnCode.DLL_FREE_FAILED;
        }

        public static IntPtr getProcedureAddress(IntPtr module, string procedureName)
        {
            return module == IntPtr.Zero ? IntPtr.Zero : dlsym(module, procedureName);
        }
    }
}
