// Stand-in for Prism's IModule (the Prism library is not served by the package registry here).
using Prism.Ioc;

namespace Prism.Modularity;

/// <summary>
/// A module: RegisterTypes runs before the container is built, OnInitialized after the shell is
/// created.
/// </summary>
public interface IModule
{
    void RegisterTypes(IContainerRegistry containerRegistry);

    void OnInitialized(IContainerProvider containerProvider);
}
