/*
 * Makes a read-only TextBox look like a TextBlock, so users can select and copy text that they
 * cannot edit.
 */
using System.Windows.Controls;
using System.Windows;

namespace Futures.Module.Shared.Controls;

/// <summary>
/// 可选择文本的TextBlock替代 — 外观与TextBlock一致但允许鼠标选择文本
/// 使用 IsReadOnly + 无边框 + 透明背景
/// </summary>
public class SelectableTextBlock : TextBox
{
    public SelectableTextBlock()
    {
        IsReadOnly = true;
        // Kept out of the tab order, so keyboard focus skips it like a plain label.
        IsTabStop = false;
        BorderThickness = new Thickness(0);
        Background = System.Windows.Media.Brushes.Transparent;
        TextWrapping = TextWrapping.Wrap;
        MinHeight = 0;
        Padding = new Thickness(0);
        VerticalContentAlignment = VerticalAlignment.Top;
        HorizontalContentAlignment = HorizontalAlignment.Left;
    }
}
