// Stand-in for classic ASP.NET SignalR 2 (Microsoft.AspNet.SignalR, not restorable here): the hub base class with
// Context.Headers (the HTTP request's headers) and Clients.Caller (dynamic: each call is recorded and sent back to the
// caller with the answer).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub : IDisposable
    {
        public HubCallerContext Context { get; set; }
        public HubCallerConnectionContext Clients { get; set; }

        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing) { }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    public class HubCallerContext
    {
        public HubCallerContext(NameValueCollection headers) => Headers = headers;

        public NameValueCollection Headers { get; }
    }

    public class HubCallerConnectionContext
    {
        public HubCallerConnectionContext(CallerProxy caller) => Caller = caller;

        public dynamic Caller { get; }
    }

    /// <summary>Records each client method the hub calls (name and arguments), in order.</summary>
    public class CallerProxy : DynamicObject
    {
        private readonly List<ClientCall> _calls = new List<ClientCall>();

        public IList<ClientCall> Calls
        {
            get { lock (_calls) return _calls.ToArray(); }
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            lock (_calls) _calls.Add(new ClientCall { Method = binder.Name, Args = args });
            result = Task.FromResult<object>(null);
            return true;
        }
    }

    public class ClientCall
    {
        public string Method { get; set; }
        public object[] Args { get; set; }
    }
}
