using System.ComponentModel;

namespace Futures.Core.Models;

/// <summary>
/// 波动率分析表的一行（一个合约月），IsSelected 变更时通知界面
/// </summary>
public class VolatilityAnalysisRow : INotifyPropertyChanged
{
    private bool _isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string ContractMonth { get; set; } = "";
    /// <summary>交易所.合约，如 SHFE.rb2609</summary>
    public string UnderlyingSymbol { get; set; } = "";
    public DateTime? ExpiryDate { get; set; }
    public int DaysToExpiry { get; set; }
    public decimal FuturesPrice { get; set; }
    /// <summary>期货涨跌幅（%）</summary>
    public decimal FuturesChangePercent { get; set; }
    public decimal? AtmIv { get; set; }
    public decimal? IvDailyChange { get; set; }
    /// <summary>虚值 Put IV − 虚值 Call IV</summary>
    public decimal? Skew { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
