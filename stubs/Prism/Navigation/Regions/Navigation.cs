// Stand-in for Prism's navigation-aware types (the Prism library is not served by the package registry here).
namespace Prism.Navigation.Regions;

/// <summary>Named values handed to the navigation target.</summary>
public class NavigationParameters : Dictionary<string, object?>
{
}

/// <summary>What a navigation hands to the view model it navigates to or from.</summary>
public class NavigationContext
{
    public NavigationContext(NavigationParameters? parameters = null)
    {
        Parameters = parameters ?? new NavigationParameters();
    }

    public NavigationParameters Parameters { get; }
}

/// <summary>A view model told when it is navigated to or away from.</summary>
public interface INavigationAware
{
    void OnNavigatedTo(NavigationContext navigationContext);

    bool IsNavigationTarget(NavigationContext navigationContext);

    void OnNavigatedFrom(NavigationContext navigationContext);
}
