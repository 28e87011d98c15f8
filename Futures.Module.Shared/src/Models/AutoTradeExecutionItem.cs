/*
 * Turns auto-trade log entries into display rows and sorts them into five panel lists. From copies
 * one log entry into an item. GroupByExecution then groups items by ExecutionId and picks one
 * representative row per chain by action priority. It stamps that row's IsOpen and StateText and
 * files it under open, active, history, rejected or canceled. The other members are read-only
 * projections that map Action, Status, AssetType and StateText to labels, icons, colors and
 * formatted text for binding.
 */
using Futures.Core.Models;

namespace Futures.Module.Shared.Models;

/// <summary>
/// 核心组件自动交易面板展示项（从 AutoTradeLogEntry 转换，增加图像封装文本）
/// </summary>
public class AutoTradeExecutionItem
{
    public long Id { get; set; }
    public string ProductId { get; set; } = "";
    public string Contract { get; set; } = "";
    public string StrategyName { get; set; } = "";
    public string Direction { get; set; } = "";
    public string Action { get; set; } = "";
    /// <summary>
    /// Sort key for every output list of GroupByExecution and for picking the latest row inside a
    /// chain. TimeText shows it as MM/dd HH:mm, where '/' and ':' follow the current culture's
    /// separators.
    /// </summary>
    public DateTime ActionTime { get; set; }
    public decimal Price { get; set; }
    public int Volume { get; set; }
    /// <summary>
    /// StatusColor maps 失败 to red and 跳过 to grey; every other value, empty included, shows green.
    /// </summary>
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// Chain key: a value above zero ties rows into one chain in GroupByExecution and makes
    /// HasChain true; zero or below marks an orphan row.
    /// </summary>
    public long ExecutionId { get; set; }
    public long OrderId { get; set; }
    public int PositionId { get; set; }
    /// <summary>
    /// Zero or below hides the signal reference in both SignalRefText and ChainRefText.
    /// </summary>
    public long SignalId { get; set; }
    /// <summary>资产类型标签（期货/期权）</summary>
    public string AssetBadgeText => AssetType == "options" ? "期权" : "期货";
    /// <summary>资产类型标签颜色</summary>
    public string AssetBadgeColor => AssetType == "options" ? "#AB47BC" : "#1A3A5C";
    /// <summary>信号关联显示文本，如"信号 #123"</summary>
    public string SignalRefText => SignalId > 0 ? $"信号 #{SignalId}" : "";
    /// <summary>资产类型：futures/options</summary>
    public string AssetType { get; set; } = "futures";

    // 状态业务层字段（由 GroupByExecution 设置）
    public bool IsOpen { get; set; }
    /// <summary>
    /// Set only by GroupByExecution, and only on the row chosen for a chain or on orphan rows.
    /// StateColor matches these exact strings, so wording changes there must be mirrored in its
    /// switch.
    /// </summary>
    public string StateText { get; set; } = "";
    /// <summary>
    /// Any text not listed, including the empty text given to orphans and skips, falls to the grey
    /// default.
    /// </summary>
    public string StateColor => StateText switch
    {
        "⏳ 挂单中" => "#1565C0",
        "🟢 持仓中" => "#2E7D32",
        "🎯 已止盈" => "#F9A825",
        "🛑 已止损" => "#C62828",
        "❌ 已拒绝" => "#8E0000",
        _ => "#546E7A"
    };

    /// <summary>
    /// 按链(ExecutionId)分组，返回 OpenOrders / ActiveOrders / HistoryOrders / RejectedOrders / CanceledOrders。
    /// HasChainId=false 的孤立日志（skip/cancel）也会出现在结果中。
    /// </summary>
    public static (List<AutoTradeExecutionItem> Open, List<AutoTradeExecutionItem> Active,
                   List<AutoTradeExecutionItem> History, List<AutoTradeExecutionItem> Rejected,
                   List<AutoTradeExecutionItem> Canceled) GroupByExecution(
        IReadOnlyList<AutoTradeExecutionItem> items)
    {
        // Each call builds fresh lists but mutates the input items. Only orphan rows and the one
        // row chosen per chain get IsOpen and StateText rewritten; every other row keeps its
        // earlier values.
        var open = new List<AutoTradeExecutionItem>();
        var active = new List<AutoTradeExecutionItem>();
        var history = new List<AutoTradeExecutionItem>();
        var rejected = new List<AutoTradeExecutionItem>();
        var canceled = new List<AutoTradeExecutionItem>();

        // 孤立日志（skip/cancel 无链）
        foreach (var item in items.Where(i => i.ExecutionId <= 0))
        {
            item.IsOpen = false;
            item.StateText = "";
            // Orphans are filed by action alone: skip goes to rejected, cancel to canceled, and
            // anything else (place, fill, exits, reject) to history, all with empty state text.
            if (item.Action == "skip")
                rejected.Add(item);
            else if (item.Action == "cancel")
                canceled.Add(item);
            else
                history.Add(item);
        }

        // 按链分组
        foreach (var grp in items.Where(i => i.ExecutionId > 0).GroupBy(i => i.ExecutionId))
        {
            var chainItems = grp.ToList();
            // Newest first, so the First calls below pick the latest exit, fill or place when a
            // chain has several. The reject and cancel lookups use chainItems in input order
            // instead.
            var sorted = chainItems.OrderByDescending(i => i.ActionTime).ToList();

            bool filled = chainItems.Any(i => i.Action == "fill");
            bool exited = chainItems.Any(i => i.Action is "tp_exit" or "sl_exit");
            var skip = chainItems.FirstOrDefault(i => i.Action == "skip");

            // Priority per chain is skip, then any exit, then fill, then reject, then cancel, then
            // place, then the newest row, and exactly one row per chain is emitted. Example:
            // place, fill, tp_exit yields the tp_exit row in history marked take-profit, while
            // place plus fill yields the fill row in active.
            if (skip != null)
            {
                // 哨兵链：place 未成交就被下一根K线阻塞 → 未入场
                skip.IsOpen = false;
                skip.StateText = "";
                rejected.Add(skip);
            }
            else if (exited)
            {
                // 已平仓 → history，标记止盈/止损，取最后平仓时间（PLC-174）
                var exitItem = sorted.First(i => i.Action is "tp_exit" or "sl_exit");
                exitItem.IsOpen = false;
                exitItem.StateText = exitItem.Action == "tp_exit" ? "🎯 已止盈" : "🛑 已止损";
                history.Add(exitItem);
            }
            else if (filled)
            {
                // 已成交、未平仓 → active，使用最后成交时间
                var item = sorted.First(i => i.Action == "fill");
                item.IsOpen = true;
                item.StateText = "🟢 持仓中";
                active.Add(item);
            }
            else
            {
                // 仅有 place / reject / cancel
                var rejectItem = chainItems.FirstOrDefault(i => i.Action == "reject");
                // A rejected chain lands in history, not in rejected; within chains, rejected only
                // receives skip rows.
                if (rejectItem != null)
                {
                    rejectItem.IsOpen = false;
                    rejectItem.StateText = "❌ 已拒绝";
                    history.Add(rejectItem);
                }
                else
                {
                    var cancelItem = chainItems.FirstOrDefault(i => i.Action == "cancel");
                    if (cancelItem != null)
                    {
                        cancelItem.IsOpen = false;
                        cancelItem.StateText = "⏹ 已撤单";
                        canceled.Add(cancelItem);
                    }
                    else
                    {
                        var placeItem = sorted.FirstOrDefault(i => i.Action == "place");
                        if (placeItem != null)
                        {
                            placeItem.IsOpen = true;
                            placeItem.StateText = "⏳ 挂单中";
                            open.Add(placeItem);
                        }
                        else
                        {
                            // Reached only when the chain holds no recognised action; a group is
                            // never empty, so index 0 exists.
                            var itm = sorted[0];
                            itm.IsOpen = false;
                            itm.StateText = "";
                            history.Add(itm);
                        }
                    }
                }
            }
        }

        // Every list ends newest first. List.Sort is not stable, so rows with equal ActionTime may
        // come back in any order.
        open.Sort((a, b) => b.ActionTime.CompareTo(a.ActionTime));
        active.Sort((a, b) => b.ActionTime.CompareTo(a.ActionTime));
        history.Sort((a, b) => b.ActionTime.CompareTo(a.ActionTime));
        rejected.Sort((a, b) => b.ActionTime.CompareTo(a.ActionTime));
        canceled.Sort((a, b) => b.ActionTime.CompareTo(a.ActionTime));
        return (open, active, history, rejected, canceled);
    }

    /// <summary>操作类型中文名称</summary>
    public string ActionText => Action switch
    {
        "place" => "挂单",
        "fill" => "入场成交",
        "tp_exit" => "自动止盈",
        "sl_exit" => "自动止损",
        "reject" => "下单被拒",
        "skip" => "跳过",
        "cancel" => "已撤单",
        _ => Action
    };

    /// <summary>操作类型图标</summary>
    public string ActionIcon => Action switch
    {
        "place" => "📌",
        "fill" => "✅",
        "tp_exit" => "🎯",
        "sl_exit" => "🛑",
        "reject" => "❌",
        "skip" => "⏭",
        "cancel" => "⏹",
        _ => "•"
    };

    /// <summary>操作类型颜色</summary>
    public string ActionColor => Action switch
    {
        "place" => "#1565C0",
        "fill" => "#2E7D32",
        "tp_exit" => "#F9A825",
        "sl_exit" => "#C62828",
        "reject" => "#8E0000",
        "skip" => "#757575",
        "cancel" => "#6A1B9A",
        _ => "#757575"
    };

    /// <summary>结果状态颜色</summary>
    public string StatusColor => Status switch
    {
        "失败" => "#C62828",
        "跳过" => "#757575",
        _ => "#2E7D32"
    };

    /// <summary>格式化时间</summary>
    public string TimeText => ActionTime.ToString("MM/dd HH:mm");

    /// <summary>格式化内容行</summary>
    public string ContentText
    {
        get
        {
            // A price or volume of zero or below prints nothing. N2 uses the current culture, so a
            // place row with Price 998 and Volume 1 reads 挂单 998.00 ×1手.
            var priceStr = Price > 0 ? $"{Price:N2}" : "";
            var volumeStr = Volume > 0 ? $"×{Volume}手" : "";
            // Fill and exit lines print Volume directly and skip Trim, so a missing price leaves a
            // leading space. Skip and cancel lines show Message instead of price and volume.
            return Action switch
            {
                "place" => $"挂单 {priceStr} {volumeStr}".Trim(),
                "fill" => $"{priceStr} 入场 成交{Volume}手",
                "tp_exit" => $"{priceStr} 出场-自动止盈 成交{Volume}手",
                "sl_exit" => $"{priceStr} 出场-自动止损 成交{Volume}手",
                "reject" => $"下单被拒 {priceStr} {volumeStr}".Trim(),
                "skip" => "跳过 " + Message,
                "cancel" => $"撤单 " + Message,
                _ => $"{ActionText} {priceStr} {volumeStr}".Trim()
            };
        }
    }

    /// <summary>完整可读文本（如 LJM CC型-多 12:10 挂单 998×1手 已成交）</summary>
    public string FullText => $"{ContractText} {StrategyName}-{Direction} {TimeText} {ContentText} {Status}".Trim();

    /// <summary>徽章用的图标+名称（📌 挂单）</summary>
    public string ActionBadgeText => ActionIcon + " " + ActionText;


    /// <summary>产品行后缀（如 LJM CC型-多）</summary>
    public string ProductLineSuffix => StrategyName + "-" + Direction;

    /// <summary>合约名（Contract 非空时取 Contract，否则回退 ProductId）</summary>
    public string ContractText => !string.IsNullOrEmpty(Contract) ? Contract : ProductId;

    /// <summary>是否有完整链（有 ExecutionId 即为链关联，可点击弹出链面板）</summary>
    public bool HasChain => ExecutionId > 0;

    /// <summary>底部参考文本（如 信号 #123 · 订单 #456 · 持仓 #1）</summary>
    public string ChainRefText
    {
        get
        {
            // Only IDs above zero are listed, joined by a middle dot. SignalId 123, OrderId 0 and
            // PositionId 1 give 信号 #123 · 持仓 #1, and all zeros give an empty string.
            var parts = new List<string>();
            if (SignalId > 0) parts.Add($"信号 #{SignalId}");
            if (OrderId > 0) parts.Add($"订单 #{OrderId}");
            if (PositionId > 0) parts.Add($"持仓 #{PositionId}");
            return parts.Count > 0 ? string.Join(" · ", parts) : "";
        }
    }

    /// <summary>从 AutoTradeLogEntry 创建</summary>
    public static AutoTradeExecutionItem From(AutoTradeLogEntry log)
    {
        // IsOpen and StateText are not copied; they stay false and empty until GroupByExecution
        // runs.
        return new AutoTradeExecutionItem
        {
            Id = log.Id,
            ExecutionId = log.ExecutionId,
            ProductId = log.ProductId,
            Contract = log.Contract,
            StrategyName = log.StrategyName,
            Direction = log.Direction,
            Action = log.Action,
            ActionTime = log.ActionTime,
            Price = log.Price,
            Volume = log.Volume,
            Status = log.Status,
            Message = log.Message,
            OrderId = log.OrderId,
            PositionId = log.PositionId,
            SignalId = log.SignalId,
            AssetType = log.AssetType
        };
    }
}
