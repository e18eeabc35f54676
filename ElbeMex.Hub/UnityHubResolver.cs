using System;
using Microsoft.AspNet.SignalR;
using Unity;

namespace ElbeMex.HubHost
{
    /// <summary>SignalR's resolver over Unity: registered types and concrete classes (hubs, handlers) come from the
    /// container; any other type falls back to the SignalR base (null when not registered there).</summary>
    public class UnityHubResolver : DefaultDependencyResolver
    {
        private readonly IUnityContainer _container;

        public UnityHubResolver(IUnityContainer container) => _container = container;

        public override object GetService(Type serviceType)
        {
            if (_container.IsRegistered(serviceType) || (serviceType.IsClass && !serviceType.IsAbstract))
                return _container.Resolve(serviceType);
            return base.GetService(serviceType);
        }
    }
}
