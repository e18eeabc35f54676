// Stand-in for classic ASP.NET SignalR 2 (Microsoft.AspNet.SignalR, not restorable here): the dependency resolver
// members the hubs and the start use: IDependencyResolver, DefaultDependencyResolver (the base the start subclasses),
// the Resolve<T>() extension and GlobalHost.DependencyResolver.
using System;
using System.Collections.Concurrent;

namespace Microsoft.AspNet.SignalR
{
    public interface IDependencyResolver
    {
        object GetService(Type serviceType);
    }

    /// <summary>Resolves what was registered with it; null for any other type (as SignalR's own resolver).</summary>
    public class DefaultDependencyResolver : IDependencyResolver
    {
        private readonly ConcurrentDictionary<Type, Func<object>> _factories = new ConcurrentDictionary<Type, Func<object>>();

        public virtual object GetService(Type serviceType)
            => _factories.TryGetValue(serviceType, out var factory) ? factory() : null;

        public virtual void Register(Type serviceType, Func<object> activator) => _factories[serviceType] = activator;
    }

    public static class DependencyResolverExtensions
    {
        public static T Resolve<T>(this IDependencyResolver resolver) => (T)resolver.GetService(typeof(T));
    }

    public static class GlobalHost
    {
        public static IDependencyResolver DependencyResolver { get; set; } = new DefaultDependencyResolver();
    }
}
