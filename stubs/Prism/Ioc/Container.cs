// Stand-in for Prism's container abstraction (the Prism library is not served by the package registry
// here). It hands on to Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc;

/// <summary>Resolves registered services; a concrete class that was not registered is constructed.</summary>
public interface IContainerProvider
{
    object Resolve(Type type);

    T Resolve<T>() => (T)Resolve(typeof(T));
}

/// <summary>
/// Registrations, made before the container is built. Registering a type more than once keeps
/// every registration: Resolve returns the last, IEnumerable&lt;T&gt; returns them all.
/// </summary>
public interface IContainerRegistry
{
    /// <summary>A new TTo each time TFrom is resolved.</summary>
    IContainerRegistry Register<TFrom, TTo>() where TTo : class, TFrom;

    /// <summary>The factory runs each time T is resolved.</summary>
    IContainerRegistry Register<T>(Func<IContainerProvider, T> factory) where T : class;

    /// <summary>One TTo, made the first time TFrom is resolved.</summary>
    IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : class, TFrom;

    /// <summary>One T, made the first time it is resolved.</summary>
    IContainerRegistry RegisterSingleton<T>() where T : class;

    /// <summary>The factory runs the first time T is resolved; its result is kept.</summary>
    IContainerRegistry RegisterSingleton<T>(Func<IContainerProvider, T> factory) where T : class;

    IContainerRegistry RegisterInstance<T>(T instance) where T : class;
}

/// <summary>The application's container, set by PrismApplication when it is built.</summary>
public static class ContainerLocator
{
    public static IContainerProvider Current { get; internal set; } = null!;
}

/// <summary>
/// Collects registrations in a ServiceCollection and builds a ServiceProvider from them. Every
/// class, registered or not, is constructed by ActivatorUtilities against this container, so its
/// constructor may ask for registered services and for unregistered concrete classes alike.
/// </summary>
internal sealed class ServiceContainer : IContainerRegistry, IContainerProvider, IServiceProvider, IServiceProviderIsService
{
    private readonly IServiceCollection _services = new ServiceCollection();
    private ServiceProvider? _provider;

    public ServiceContainer()
    {
        RegisterInstance<IContainerProvider>(this);
    }

    public IContainerRegistry Register<TFrom, TTo>() where TTo : class, TFrom
        => Add(typeof(TFrom), _ => Create(typeof(TTo)), ServiceLifetime.Transient);

    public IContainerRegistry Register<T>(Func<IContainerProvider, T> factory) where T : class
        => Add(typeof(T), _ => factory(this), ServiceLifetime.Transient);

    public IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : class, TFrom
        => Add(typeof(TFrom), _ => Create(typeof(TTo)), ServiceLifetime.Singleton);

    public IContainerRegistry RegisterSingleton<T>() where T : class
        => Add(typeof(T), _ => Create(typeof(T)), ServiceLifetime.Singleton);

    public IContainerRegistry RegisterSingleton<T>(Func<IContainerProvider, T> factory) where T : class
        => Add(typeof(T), _ => factory(this), ServiceLifetime.Singleton);

    public IContainerRegistry RegisterInstance<T>(T instance) where T : class
    {
        EnsureNotBuilt();
        _services.AddSingleton(typeof(T), instance);
        return this;
    }

    /// <summary>Ends registration; Resolve works from here on.</summary>
    public void Build()
    {
        EnsureNotBuilt();
        _provider = _services.BuildServiceProvider();
    }

    public object Resolve(Type type)
        => GetService(type) ?? throw new InvalidOperationException($"{type.FullName} is not registered and cannot be constructed.");

    public object? GetService(Type serviceType)
    {
        if (serviceType == typeof(IServiceProviderIsService))
            return this;

        var provider = _provider ?? throw new InvalidOperationException("The container is not built yet.");
        return provider.GetService(serviceType) ?? (IsConstructible(serviceType) ? Create(serviceType) : null);
    }

    public bool IsService(Type serviceType)
    {
        var provider = _provider ?? throw new InvalidOperationException("The container is not built yet.");
        return provider.GetRequiredService<IServiceProviderIsService>().IsService(serviceType) || IsConstructible(serviceType);
    }

    private static bool IsConstructible(Type type)
        => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && !type.IsArray
           && type != typeof(string) && !typeof(Delegate).IsAssignableFrom(type);

    private object Create(Type type) => ActivatorUtilities.CreateInstance(this, type);

    private IContainerRegistry Add(Type serviceType, Func<IServiceProvider, object> factory, ServiceLifetime lifetime)
    {
        EnsureNotBuilt();
        _services.Add(new ServiceDescriptor(serviceType, factory, lifetime));
        return this;
    }

    private void EnsureNotBuilt()
    {
        if (_provider != null)
            throw new InvalidOperationException("The container is already built; register types in RegisterTypes.");
    }
}
