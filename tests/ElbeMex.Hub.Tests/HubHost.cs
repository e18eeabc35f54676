using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using ElbeMex.HubHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElbeMex.Hub.Tests
{
    /// <summary>The hub host as Program starts it, on a free 127.0.0.1 port; Post calls a hub method over HTTP.</summary>
    public sealed class HubHost : IDisposable
    {
        private readonly IDisposable _host;

        private HubHost(string url, IDisposable host)
        {
            Url = url;
            _host = host;
        }

        public string Url { get; }

        /// <summary>In this process, through Program.Start.</summary>
        public static HubHost Start()
        {
            string url = $"http://127.0.0.1:{FreePort()}/";
            return new HubHost(url, Program.Start(url));
        }

        /// <summary>As the README starts it: `mono ElbeMex.Hub.exe {url}` (entry assembly, exe config); killed on Dispose.</summary>
        public static HubHost StartProcess()
        {
            string url = $"http://127.0.0.1:{FreePort()}/";
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElbeMex.Hub.exe");
            var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {url}") { UseShellExecute = false });
            var host = new HubHost(url, new ProcessHandle(process));
            for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
            {
                try { host.Post("-", "-"); return host; }
                catch (WebException) when (DateTime.UtcNow < deadline && !process.HasExited) { }
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>POSTs the arguments as a JSON array; returns the answer ({"Result":…,"Callbacks":[…]} or {"Error":…}).</summary>
        public JObject Post(string hub, string method, params object[] args) => PostWithHeaders(hub, method, null, args);

        public JObject PostWithHeaders(string hub, string method, WebHeaderCollection headers, params object[] args)
        {
            using (var client = new WebClient())
            {
                if (headers != null) client.Headers.Add(headers);
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string body;
                try
                {
                    body = client.UploadString($"{Url}signalr/{hub}/{method}", JsonConvert.SerializeObject(args));
                }
                catch (WebException e) when (e.Response != null)
                {
                    using (var reader = new System.IO.StreamReader(e.Response.GetResponseStream())) body = reader.ReadToEnd();
                }
                return JObject.Parse(body);
            }
        }

        public void Dispose() => _host.Dispose();

        private sealed class ProcessHandle : IDisposable
        {
            private readonly Process _process;

            public ProcessHandle(Process process) => _process = process;

            public void Dispose()
            {
                if (!_process.HasExited) _process.Kill();
                _process.WaitForExit();
                _process.Dispose();
            }
        }
    }
}
