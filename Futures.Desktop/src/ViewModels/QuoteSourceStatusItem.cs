/*
 * Holds one quote source's display state. IsOnline and StatusText raise change notifications
 * through SetProperty, so a bound view updates when either changes.
 */
using Prism.Mvvm;

namespace Futures.Desktop.ViewModels;

public class QuoteSourceStatusItem : BindableBase
{
    public string Name { get; set; } = "";
    public string Endpoint { get; set; } = "";
    private bool _isOnline;
    public bool IsOnline
    {
        get => _isOnline;
        set => SetProperty(ref _isOnline, value);
    }

    private string _statusText = "检查中...";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }
}
