// Stand-in for the panel runtime's platform factory (Core.Api.DI.PlatformFactory): the attributes
// that mark an implementation, and the plain lookup the runtime does with them.
using System;
using System.Linq;
using System.Reflection;
using Core.Api.Platform;

namespace Core.Api.DI.PlatformFactory
{
    public enum CpuArchitecture
    {
        All,
        AllCpu
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PlatformFactoryAttribute : Attribute
    {
        public PlatformFactoryAttribute(Type service)
            : this(null, service)
        {
        }

        public PlatformFactoryAttribute(Type implementation, Type service)
        {
            Implementation = implementation;
            Service = service;
        }

        public PlatformFactoryAttribute(Type implementation, Type service, string key, int order)
            : this(implementation, service)
        {
        }

        public Type Implementation { get; }
        public Type Service { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PlatformFactoryUsageAttribute : Attribute
    {
        public PlatformFactoryUsageAttribute(TargetPlatform platform)
            : this(platform, CpuArchitecture.All)
        {
        }

        public PlatformFactoryUsageAttribute(TargetPlatform platform, CpuArchitecture cpuArchitecture)
        {
            Platform = platform;
        }

        public TargetPlatform Platform { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PlatformFactorySimulationUsageAttribute : Attribute
    {
    }

    /// <summary>
    /// Creates the class of an assembly that is registered for a service: in simulation the one
    /// marked for simulation usage, on target one marked for a target platform.
    /// </summary>
    public static class PlatformFactory
    {
        public static T Create<T>(Assembly assembly, bool simulation)
        {
            Type type = assembly.GetTypes().First(t =>
                t.GetCustomAttributes<PlatformFactoryAttribute>().Any(a => a.Service == typeof(T)) &&
                (simulation
                    ? t.IsDefined(typeof(PlatformFactorySimulationUsageAttribute))
                    : t.IsDefined(typeof(PlatformFactoryUsageAttribute))));
            return (T)Activator.CreateInstance(type, true);
        }
    }
}
