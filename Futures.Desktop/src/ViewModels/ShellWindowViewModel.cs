using System;
using System.Collections.Generic;
using System.Windows;
using Futures.Core.Logging;
using Futures.Desktop.Views;
using Futures.Module.Shared.Navigation;
using Microsoft.Extensions.Logging;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Navigation.Regions;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// The shell's view-model: collects the view map the modules publish, answers navigation requests
/// by showing the view registered under the key, and opens the auto-trade chain window. It must be
/// created before the modules initialize, because published events are not replayed.
/// </summary>
public class ShellWindowViewModel : BindableBase
{
    private static readonly ILogger _logger = LogManager.CreateLogger("ShellVM");

    private readonly Dictionary<string, Type> _viewMap = new(StringComparer.Ordinal);
    // One view per key, kept for the session, so a page keeps its state when the user returns.
    private readonly Dictionary<string, FrameworkElement> _views = new(StringComparer.Ordinal);

    private FrameworkElement? _currentView;
    public FrameworkElement? CurrentView
    {
        get => _currentView;
        private set => SetProperty(ref _currentView, value);
    }

    public ShellWindowViewModel()
    {
        var navigation = ContainerLocator.Current.Resolve<INavigationService>();
        // The shell lives as long as the application, so the subscriptions are never disposed.
        navigation.SubscribeViewMap((name, type) => _viewMap[name] = type);
        navigation.SubscribeNavigation((name, parameter) =>
            Application.Current.Dispatcher.Invoke(() => NavigateTo(name, parameter)));
        navigation.SubscribeAutoTradeChain(chain =>
            Application.Current.Dispatcher.Invoke(() => AutoTradeChainWindow.Show(Application.Current.MainWindow, chain)));
    }

    public bool IsViewRegistered(string viewName) => _viewMap.ContainsKey(viewName);

    public void NavigateTo(string viewName) => NavigateTo(viewName, null);

    /// <summary>
    /// Shows the view registered under viewName, with its view-model (…Views.XView →
    /// …ViewModels.XViewModel, built by the container) as DataContext. The view is reused unless
    /// its view-model, being INavigationAware, declines the navigation. A parameter goes to the
    /// view, or else its view-model, that is an INavigationParameterReceiver; an INavigationAware
    /// view-model finds it in the context's "parameter" entry.
    /// </summary>
    public void NavigateTo(string viewName, object? parameter)
    {
        if (!_viewMap.TryGetValue(viewName, out var viewType))
        {
            _logger.LogWarning("Navigation to unregistered view {ViewName}", viewName);
            return;
        }

        try
        {
            var context = new NavigationContext(new NavigationParameters { ["parameter"] = parameter });

            if (CurrentView?.DataContext is INavigationAware previous)
                previous.OnNavigatedFrom(context);

            if (!_views.TryGetValue(viewName, out var view)
                || (view.DataContext is INavigationAware aware && !aware.IsNavigationTarget(context)))
            {
                view = (FrameworkElement)Activator.CreateInstance(viewType)!;
                var viewModelType = viewType.Assembly.GetType(
                    viewType.FullName!.Replace(".Views.", ".ViewModels.") + "Model");
                if (viewModelType != null)
                    view.DataContext = ContainerLocator.Current.Resolve(viewModelType);
                _views[viewName] = view;
            }

            if (parameter != null)
                (view as INavigationParameterReceiver ?? view.DataContext as INavigationParameterReceiver)
                    ?.ApplyNavigationParameter(parameter);
            if (view.DataContext is INavigationAware target)
                target.OnNavigatedTo(context);

            CurrentView = view;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Navigation to {ViewName} failed: {Message}", viewName, ex.Message);
            MessageBox.Show($"{Futures.Module.Shared.Localization.UIStrings.MessageNavigationError}\n{ex.Message}",
                Futures.Module.Shared.Localization.UIStrings.TabTitle(viewName), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
