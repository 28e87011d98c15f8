namespace Futures.Module.Shared.Navigation;

/// <summary>
/// 导航描述符：表示一个可导航的视图。
/// </summary>
public interface INavigationDescriptor
{
    /// <summary>视图的 RegionManager 注册名（如 "DashboardView"）</summary>
    string ViewName { get; }

    /// <summary>菜单项显示名（如 "行情视图"）</summary>
    string Header { get; }

    /// <summary>所属分组标识（如 "Market"）</summary>
    string GroupName { get; }

    /// <summary>分组显示名（如 "行情"）</summary>
    string GroupHeader { get; }

    /// <summary>分组排序权重（数值越小越靠前）</summary>
    int GroupOrder { get; }

    /// <summary>组内排序权重（数值越小越靠前）</summary>
    int ViewOrder { get; }
}
