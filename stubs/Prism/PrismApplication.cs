// Stand-in for Prism's WPF application base (the Prism library is not served by the package registry
// here).
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;

namespace Prism;

/// <summary>
/// Application base for the start. OnStartup runs, in order: RegisterTypes, ConfigureModuleCatalog,
/// each module's RegisterTypes, container build (ContainerLocator.Current set), CreateShell,
/// InitializeShell (shell becomes MainWindow), InitializeModules (each module's OnInitialized),
/// OnInitialized (shows the shell). The shell exists before the modules initialize, so it can
/// subscribe to what they publish.
/// </summary>
public abstract class PrismApplication : Application
{
    private readonly List<IModule> _modules = new();

    /// <summary>Null until OnStartup has built the container.</summary>
    protected IContainerProvider Container { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var container = new ServiceContainer();
        container.RegisterSingleton<IEventAggregator, EventAggregator>();
        RegisterTypes(container);
        ConfigureModuleCatalog(_modules);
        foreach (var module in _modules)
            module.RegisterTypes(container);
        container.Build();
        Container = container;
        ContainerLocator.Current = container;

        var shell = CreateShell();
        if (shell != null)
            InitializeShell(shell);
        InitializeModules();
        OnInitialized();
    }

    /// <summary>The start's registrations. IEventAggregator is already registered as a singleton.</summary>
    protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

    /// <summary>The start adds the modules to load; they initialize in list order.</summary>
    protected virtual void ConfigureModuleCatalog(IList<IModule> modules)
    {
    }

    /// <summary>Runs after the container is built; returns the main window, or null for none.</summary>
    protected abstract Window? CreateShell();

    protected virtual void InitializeShell(Window shell)
    {
        MainWindow = shell;
    }

    protected virtual void InitializeModules()
    {
        foreach (var module in _modules)
            module.OnInitialized(Container);
    }

    protected virtual void OnInitialized()
    {
        MainWindow?.Show();
    }
}
