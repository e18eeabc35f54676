using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using ElbeMex.HubHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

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
            // Program.Start runs the host in this process; disposing what it returns stops it.
            return new HubHost(url, Program.Start(url));
        }

        /// <summary>As the README starts it: `mono ElbeMex.Hub.exe {url}` (entry assembly, exe config); killed on Dispose.</summary>
        public static HubHost StartProcess()
        {
            string url = $"http://127.0.0.1:{FreePort()}/";
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElbeMex.Hub.exe");
            var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {url}") { UseShellExecute = false });
            var host = new HubHost(url, new ProcessHandle(process));
            // While starting, a WebException is retried every 100 ms. It propagates once 30 s have
            // passed or the process has exited, so a crashed host fails instead of hanging.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
            {
                try { host.Post("-", "-"); return host; }
                catch (WebException) when (DateTime.UtcNow < deadline && !process.HasExited) { }
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a port. The listener is stopped again so the caller can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A PR service on a free localhost port: PRS/ActiveDomainList answers the domain list, any other path "{}".</summary>
        public static HttpListener ServePrService(string domainList, out int port)
        {
            var listener = new HttpListener();
            port = FreePort();
            // HttpListener prefixes must end with "/".
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Task.Run(() =>
            {
                // Runs until Close. GetContext then throws, and the loop returns.
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch (Exception) { return; }
                    // Only the path is compared, so a query string still gets the domain list.
                    byte[] body = Encoding.UTF8.GetBytes(ctx.Request.Url.AbsolutePath == "/PRS/ActiveDomainList" ? domainList : "{}");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            return listener;
        }

        /// <summary>A self-signed certificate (SHA-256 RSA) for the 31 days up to daysLeft days from now, and its key pair.</summary>
        public static Org.BouncyCastle.X509.X509Certificate SelfSigned(string dn, int daysLeft, int bits, out AsymmetricCipherKeyPair keys, KeyUsage usage = null)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), bits));
            keys = generator.GenerateKeyPair();
            var builder = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            builder.SetSerialNumber(BigInteger.One);
            builder.SetIssuerDN(new X509Name(dn));
            builder.SetSubjectDN(new X509Name(dn));
            // Validity is 31 days ending daysLeft days from now. daysLeft 30 runs from yesterday
            // to 30 days ahead; daysLeft 1 runs from 30 days ago to tomorrow.
            builder.SetNotBefore(DateTime.UtcNow.AddDays(daysLeft - 31));
            builder.SetNotAfter(DateTime.UtcNow.AddDays(daysLeft));
            builder.SetPublicKey(keys.Public);
            if (usage != null) builder.AddExtension(X509Extensions.KeyUsage, true, usage);
            return builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private));
        }

        /// <summary>A key container in a simulated reader folder: &lt;container&gt;.key.pem (PKCS#8) and &lt;container&gt;.cer (PEM), RSA 2048.</summary>
        public static X509Certificate2 WriteKeyContainer(string folder, string container, string dn, int daysLeft, KeyUsage usage = null)
        {
            var certificate = SelfSigned(dn, daysLeft, 2048, out var keys, usage);
            // The private key goes out as unencrypted PKCS#8 PEM, the certificate as PEM, both
            // named after the container.
            foreach (var (file, item) in new[] { (".key.pem", (object)new Pkcs8Generator(keys.Private)), (".cer", certificate) })
                using (var writer = new StreamWriter(Path.Combine(folder, container + file)))
                    new PemWriter(writer).WriteObject(item);
            return new X509Certificate2(certificate.GetEncoded());
        }

        /// <summary>POSTs the arguments as a JSON array; returns the answer ({"Result":…,"Callbacks":[…]} or {"Error":…}).</summary>
        public JObject Post(string hub, string method, params object[] args) => PostWithHeaders(hub, method, null, args);

        public JObject PostWithHeaders(string hub, string method, WebHeaderCollection headers, params object[] args)
        {
            using (var client = new WebClient())
            {
                // Added before Content-Type is set, so a Content-Type passed in headers is
                // replaced.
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
                // Kill only a running process, then wait until it is gone before releasing the
                // handle.
                if (!_process.HasExited) _process.Kill();
                _process.WaitForExit();
                _process.Dispose();
            }
        }
    }
}
