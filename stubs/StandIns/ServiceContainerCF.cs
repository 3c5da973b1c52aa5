// Stand-in for the panel runtime's service container (Core.Api.Service, Core.Api.Utilities): a
// plain map from service type to the instance the host registered.
using System;
using System.Collections.Generic;

namespace Core.Api.Service
{
    using Core.Api.Utilities;

    public static class ServiceContainerCF
    {
        private static readonly Dictionary<Type, object> s_Services = new Dictionary<Type, object>();

        public static void AddService<T>(T service)
        {
            lock (s_Services)
                s_Services[typeof(T)] = service;
        }

        public static T GetService<T>()
        {
            lock (s_Services)
                return s_Services.TryGetValue(typeof(T), out object service) ? (T)service : default(T);
        }

        public static LazyCF<T> GetServiceLazy<T>()
        {
            return new LazyCF<T>(GetService<T>);
        }
    }
}

namespace Core.Api.Utilities
{
    public interface ILazy<T>
    {
        T Value { get; }
    }

    /// <summary>
    /// Resolves its value on the first read of Value.
    /// </summary>
    public class LazyCF<T> : ILazy<T>
    {
        private readonly Lazy<T> m_Lazy;

        public LazyCF(Func<T> factory)
        {
            m_Lazy = new Lazy<T>(factory);
        }

        public T Value => m_Lazy.Value;
    }
}
