/*
 * Sector row grouping product rows under a sector name. It starts expanded, and the expanded flag
 * notifies so the view can toggle it.
 */
using System.Collections.ObjectModel;
using Prism.Mvvm;

namespace Futures.Module.Options.ViewModels;

/// <summary>板块行(如"金属")</summary>
public class CloudSectorItem : BindableBase
{
    private string _sectorName = "";
    private bool _isExpanded = true;
    public string SectorName { get => _sectorName; set => SetProperty(ref _sectorName, value); }
    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }
    public ObservableCollection<CloudProductItem> Products { get; } = new();
}
