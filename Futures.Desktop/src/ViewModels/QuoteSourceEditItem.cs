/*
 * Holds one quote source row for list editing. Host, Port, Priority, IsEnabled and TestResult
 * raise change notifications through SetProperty so bound cells refresh, while Id and Name are
 * plain properties. ToConfig copies the row's current values into a new QuoteSourceConfig.
 */
using Futures.Core.Services;
using Prism.Mvvm;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// Bindable quote source item for ListView editing.
/// </summary>
public class QuoteSourceEditItem : BindableBase
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    private string _host = "127.0.0.1";
    public string Host
    {
        get => _host;
        set => SetProperty(ref _host, value);
    }

    private int _port = 7751;
    public int Port
    {
        get => _port;
        set => SetProperty(ref _port, value);
    }

    private int _priority;
    public int Priority
    {
        get => _priority;
        set => SetProperty(ref _priority, value);
    }

    private bool _isEnabled = true;
    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }

    private string _testResult = "";
    public string TestResult
    {
        get => _testResult;
        set => SetProperty(ref _testResult, value);
    }

    /// <summary>
    /// The timeout is not editable on this row, so every config built here gets a TimeoutMs of 120.
    /// </summary>
    public QuoteSourceConfig ToConfig() => new()
    {
        Id = Id,
        Name = Name,
        Host = Host,
        Port = Port,
        Priority = Priority,
        IsEnabled = IsEnabled,
        TimeoutMs = 120,
    };
}
