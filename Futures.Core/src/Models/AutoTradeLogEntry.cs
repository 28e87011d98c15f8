/*
 * Holds one row of the automatic trading execution log: the stored fields, plus read-only
 * properties that turn the Action and Status codes into a label, icon, colour and one-line text
 * for display. DisplayText falls back to ActionText for unknown actions, and ExecLineText puts
 * product, strategy, direction and time in front of DisplayText. The display properties only read
 * the stored fields, so they can be evaluated in any order and always reflect the current values.
 */
namespace Futures.Core.Models
{
    /// <summary>
    /// 自动交易执行日志条目
    /// </summary>
    public class AutoTradeLogEntry
    {
        // === DB 字段 ===
        public long Id { get; set; }
        public string DedupKey { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Contract { get; set; } = "";
        public string StrategyName { get; set; } = "";
        public string Direction { get; set; } = "";
        public string Action { get; set; } = "";          // place / fill / tp_exit / sl_exit / reject / skip
        public DateTime ActionTime { get; set; } = DateTime.Now;
        public decimal Price { get; set; }
        public int Volume { get; set; }
        public string Status { get; set; } = "成功";
        public string Message { get; set; } = "";
        public long OrderId { get; set; }
        public long ExecutionId { get; set; }
        public int PositionId { get; set; }
        public long SignalId { get; set; }
        public string AssetType { get; set; } = "futures";
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        // === 展示辅助 ===
        public string ActionText => Action switch
        {
            "place" => "挂单",
            "fill" => "入场成交",
            "tp_exit" => "自动止盈",
            "sl_exit" => "自动止损",
            "reject" => "下单被拒",
            "skip" => "跳过",
            _ => Action
        };

        /// <summary>
        /// Any action outside the six known codes gets a bullet icon, whereas ActionText shows the
        /// raw Action string in that case.
        /// </summary>
        public string ActionIcon => Action switch
        {
            "place" => "📌",
            "fill" => "✅",
            "tp_exit" => "🎯",
            "sl_exit" => "🛑",
            "reject" => "❌",
            "skip" => "⏭",
            _ => "•"
        };

        /// <summary>
        /// Unknown actions share the same grey as skip.
        /// </summary>
        public string ActionColor => Action switch
        {
            "place" => "#1565C0",
            "fill" => "#2E7D32",
            "tp_exit" => "#F9A825",
            "sl_exit" => "#C62828",
            "reject" => "#8E0000",
            "skip" => "#757575",
            _ => "#757575"
        };

        public string DisplayText
        {
            get
            {
                // A zero or negative Price or Volume becomes an empty string. Trim only strips
                // outer spaces, so Price 3500 with Volume 0 gives "挂单 3,500.00" under an N2
                // format, while Price 0 with Volume 2 keeps a double space inside.
                var priceStr = Price > 0 ? $"{Price:N2}" : "";
                var volStr = Volume > 0 ? $"×{Volume}手" : "";
                // The fill and exit lines print Volume directly, so a zero volume still shows as
                // 成交0手. Skip shows Message in place of the price and volume.
                var text = Action switch
                {
                    "place" => $"挂单 {priceStr} {volStr}".Trim(),
                    "fill" => $"{priceStr} 入场 成交{Volume}手",
                    "tp_exit" => $"{priceStr} 出场-自动止盈 成交{Volume}手",
                    "sl_exit" => $"{priceStr} 出场-自动止损 成交{Volume}手",
                    "reject" => $"下单被拒 {priceStr} {volStr}".Trim(),
                    "skip" => $"跳过 {Message}",
                    _ => $"{ActionText} {priceStr} {volStr}".Trim()
                };
                // An empty Status adds nothing; otherwise the status, by default "成功", is appended
                // after a space.
                var statusSuffix = string.IsNullOrEmpty(Status) ? "" : $" {Status}";
                return $"{text}{statusSuffix}";
            }
        }

        public string ExecLineText
        {
            get
            {
                var headerPart = $"{ProductId} {StrategyName}-{Direction}";
                // ActionTime is shown as month/day hour:minute with no year.
                var detailPart = $" {ActionTime:MM/dd HH:mm} {DisplayText}";
                return headerPart + detailPart;
            }
        }

        /// <summary>
        /// Any status other than the two listed, including the default "成功", is shown in green.
        /// </summary>
        public string StatusColor => Status switch
        {
            "失败" => "#C62828",
            "跳过" => "#757575",
            _ => "#2E7D32"
        };
    }
}
