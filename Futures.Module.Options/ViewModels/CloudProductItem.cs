/*
 * Product row holding the product id, display name, futures price and percent change, plus
 * formatted text and a colour brush for the view. Only DisplayName raises change notification, so
 * the other values are expected to be set once when the row is built.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using Prism.Commands;
using Prism.Mvvm;
using Futures.Core.Data;
using Microsoft.Extensions.Logging;
using Futures.Core.Logging;
using Futures.Core.Models;

namespace Futures.Module.Options.ViewModels;

/// <summary>品种行</summary>
public class CloudProductItem : BindableBase
{
    private string _displayName = "";
    public string ProductId { get; set; } = "";
    public string DisplayName { get => _displayName; set => SetProperty(ref _displayName, value); }
    public decimal FuturesPrice { get; set; }
    public decimal ChangePercent { get; set; }
    public string PriceText => FuturesPrice.ToString("F2");
    public string ChangeText => ChangePercent >= 0 ? $"+{ChangePercent:F2}%" : $"{ChangePercent:F2}%";
    /// <summary>
    /// A rise is red and a fall is green, and a zero change counts as a rise. A new brush is
    /// created on every read.
    /// </summary>
    public Brush ChangeBrush => ChangePercent >= 0 ? new SolidColorBrush(Color.FromRgb(244, 67, 54)) : new SolidColorBrush(Color.FromRgb(76, 175, 80));
    public ObservableCollection<CloudMonthItem> Months { get; } = new();
}
