// Stand-in for the CMS back-end web service (the server that ExternalServices.CMS.Cms posts to).
// Start: mono CmsBackend.exe [--port N] [--seed devices.json] [--persist]
// Without arguments the appSettings Port, SeedFile and Persist of CmsBackend.exe.config are used.
// It answers on http://127.0.0.1:<port>/cms/<service>; a request's CodeBase is then "http://127.0.0.1:<port>/".
using System;
using System.Configuration;
using System.Threading;

namespace CmsBackend
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int.TryParse(ConfigurationManager.AppSettings["Port"], out var port);
            var seed = ConfigurationManager.AppSettings["SeedFile"];
            bool.TryParse(ConfigurationManager.AppSettings["Persist"], out var persist);
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[++i], out var p)) port = p;
                else if (args[i] == "--seed" && i + 1 < args.Length) seed = args[++i];
                else if (args[i] == "--persist") persist = true;
                else
                {
                    Console.Error.WriteLine("usage: CmsBackend.exe [--port N] [--seed devices.json] [--persist]");
                    return 2;
                }
            }
            if (string.IsNullOrEmpty(seed)) seed = null;

            using (var server = new CmsBackendServer(seed, persist, port))
            {
                server.Start();
                Console.WriteLine("CMS back-end stand-in listening; CodeBase = {0} (seed: {1}{2})", server.CodeBase,
                    seed ?? "none", persist ? ", persisted" : "");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
