// Stand-in for the OWIN self-host (Microsoft.Owin.Hosting.WebApp.Start) with SignalR's MapSignalR, over HttpListener.
// Transport: POST {url}signalr/{hub}/{method} with a JSON array of the method's arguments. The hub is found by class
// name (case-insensitive) and created through GlobalHost.DependencyResolver (or its parameterless constructor when the
// resolver has none); Task results are awaited. Answer: {"Result":…,"Callbacks":[{"Method":…,"Args":[…]}]}, or
// {"Error":"…"} when the hub method throws (HTTP 500) or the hub/method is unknown (HTTP 404).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class OwinExtensions
    {
        /// <summary>
        /// This stub only records the path in Properties, unlike SignalR's MapSignalR, which adds
        /// SignalR's middleware to the OWIN pipeline; WebApp.Start below reads this key to decide
        /// whether anything is served.
        /// </summary>
        public static IAppBuilder MapSignalR(this IAppBuilder builder)
        {
            builder.Properties["signalr.path"] = "/signalr";
            return builder;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>Starts listening on <paramref name="url"/> (e.g. http://127.0.0.1:8088/); dispose to stop.</summary>
        public static IDisposable Start(string url, Action<global::Owin.IAppBuilder> startup)
        {
            var app = new AppBuilder();
            startup(app);
            if (!app.Properties.TryGetValue("signalr.path", out var path))
                throw new InvalidOperationException("Nothing to serve: the startup mapped no SignalR endpoint.");
            return new HubServer(url, (string)path);
        }

        private sealed class AppBuilder : global::Owin.IAppBuilder
        {
            public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        }
    }

    internal sealed class HubServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _path;
        private readonly Dictionary<string, Type> _hubs;

        public HubServer(string url, string path)
        {
            _path = path.Trim('/');
            // Hubs are keyed by plain class name, case-insensitively; real SignalR also honours
            // the HubName attribute, which this stub ignores.
            _hubs = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract)
                .GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "HubServer" }.Start();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                Task.Run(() => Serve(ctx));
            }
        }

        private async Task Serve(HttpListenerContext ctx)
        {
            int status = 200;
            object answer;
            try
            {
                var parts = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
                // Each hub call here is one JSON POST answered at once, unlike SignalR, which
                // negotiates a persistent connection over WebSockets, server-sent events or long
                // polling.
                if (ctx.Request.HttpMethod != "POST" || parts.Length != 3 || !parts[0].Equals(_path, StringComparison.OrdinalIgnoreCase)
                    || !_hubs.TryGetValue(parts[1], out var hubType))
                {
                    status = 404;
                    answer = new { Error = "No hub at " + ctx.Request.Url.AbsolutePath };
                }
                else
                {
                    string body;
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync();
                    var args = string.IsNullOrWhiteSpace(body) ? new JArray() : JArray.Parse(body);
                    var method = hubType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(m => m.Name.Equals(parts[2], StringComparison.OrdinalIgnoreCase) && !m.IsSpecialName
                            && m.DeclaringType != typeof(Hub) && m.DeclaringType != typeof(object) && m.GetParameters().Length == args.Count);
                    if (method == null)
                    {
                        status = 404;
                        answer = new { Error = $"No method {parts[2]} with {args.Count} argument(s) on hub {hubType.Name}" };
                    }
                    else
                    {
                        (status, answer) = await Invoke(hubType, method, args, ctx.Request);
                    }
                }
            }
            catch (Exception e)
            {
                status = 400;
                answer = new { Error = e.Message };
            }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }

        private static async Task<(int, object)> Invoke(Type hubType, MethodInfo method, JArray args, HttpListenerRequest request)
        {
            var caller = new CallerProxy();
            Hub hub = null;
            try
            {
                var values = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
                hub = GlobalHost.DependencyResolver.GetService(hubType) as Hub ?? (Hub)Activator.CreateInstance(hubType);
                hub.Context = new HubCallerContext(request.Headers);
                hub.Clients = new HubCallerConnectionContext(caller);
                object result = method.Invoke(hub, values);
                if (result is Task task)
                {
                    await task;
                    var type = task.GetType();
                    result = type.IsGenericType && type.GetGenericArguments()[0].Name != "VoidTaskResult"
                        ? type.GetProperty("Result").GetValue(task) : null;
                }
                return (200, new { Result = result, Callbacks = caller.Calls });
            }
            catch (Exception e)
            {
                var inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                return (500, new { Error = inner.Message });
            }
            finally
            {
                hub?.Dispose();
            }
        }
    }
}
