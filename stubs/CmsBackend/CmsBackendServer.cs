// Stand-in for the CMS back-end web service: the HTTP side. ExternalServices.CMS.Cms posts JSON to
// {CodeBase}cms/{service} (CodeBase = "http://127.0.0.1:<port>/" here) with the SSO ticket in CMSTICKET (normal
// mode) or CMSUSERUUID + CMSSERIALNUMBER (self-service mode). A call with neither credential is answered
// with the text the client treats as a refusal ("Access has been denied"). The services are in CmsStore.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CmsBackend
{
    public sealed class CmsBackendServer : IDisposable
    {
        public const string AccessDenied = "Access has been denied";

        private readonly HttpListener _listener = new HttpListener();
        private Thread _thread;
        private bool _stopped;

        /// <param name="seedFile">JSON file of devices and certificates (CmsStore); null or missing = empty</param>
        /// <param name="persist">write the records back to the seed file after each call</param>
        /// <param name="port">port on 127.0.0.1; 0 = a free one</param>
        public CmsBackendServer(string seedFile, bool persist, int port)
        {
            Store = new CmsStore(seedFile, persist);
            Port = port != 0 ? port : FreePort();
        }

        public CmsStore Store { get; }
        public int Port { get; }

        /// <summary>The value a request's CodeBase takes to reach this server.</summary>
        public string CodeBase => "http://127.0.0.1:" + Port + "/";

        public void Start()
        {
            _listener.Prefixes.Add(CodeBase);
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "CmsBackend" };
            _thread.Start();
        }

        public void Stop()
        {
            lock (_listener)
            {
                if (_stopped)
                    return;
                _stopped = true;
                if (_listener.IsListening)
                    _listener.Stop();
                _listener.Close();
            }
        }

        public void Dispose() => Stop();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status = 200;
            string body;
            try
            {
                var path = request.Url.AbsolutePath.TrimEnd('/');
                var slash = path.LastIndexOf('/');
                var service = path.Substring(slash + 1);
                var underCms = path.Substring(0, Math.Max(slash, 0)).EndsWith("/cms");
                if (!underCms)
                {
                    status = 404;
                    body = "No such service";
                }
                else if (request.HttpMethod != "POST")
                {
                    status = 405;
                    body = "POST only";
                }
                else if (!HasCredentials(request))
                {
                    body = AccessDenied;
                }
                else
                {
                    string text;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        text = reader.ReadToEnd();
                    JObject json;
                    try
                    {
                        json = JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                    }
                    catch (JsonException e)
                    {
                        json = null;
                        text = e.Message;
                    }
                    if (json == null)
                    {
                        status = 400;
                        body = "Body is not a JSON object: " + text;
                    }
                    else
                    {
                        body = Store.Call(service, json);
                        if (body == null)
                        {
                            status = 404;
                            body = "No such service: " + service;
                        }
                    }
                }
                Console.WriteLine("CMS {0} {1} -> {2} {3}", request.HttpMethod, request.Url.AbsolutePath, status,
                    body.Length > 160 ? body.Substring(0, 160) + "..." : body);
            }
            catch (Exception e)
            {
                status = 500;
                body = "CMS stand-in error: " + e.Message;
                Console.WriteLine(e);
            }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = status == 200 && body.Length > 0 && (body[0] == '{' || body[0] == '[')
                    ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
            {
            }
        }

        private static bool HasCredentials(HttpListenerRequest request)
        {
            bool Has(string name) => !string.IsNullOrEmpty(request.Headers[name]);
            return Has("CMSTICKET") || (Has("CMSUSERUUID") && Has("CMSSERIALNUMBER"));
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
