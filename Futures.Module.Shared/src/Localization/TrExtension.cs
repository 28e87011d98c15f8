/*
 * Supplies localized text to XAML: the markup extension carries a resource key and hands it to
 * UIStrings.Get, so views and code read the same table in the same language.
 */
using System;
using System.Windows.Markup;

namespace Futures.Module.Shared.Localization;

/// <summary>
/// XAML 标记扩展 {Tr:KeyName}。
/// 在 Futures.Module.Shared.Localization 命名空间可用,各 View 共用同一语言。
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension : MarkupExtension
{
    public TrExtension()
    {
    }

    public TrExtension(string key)
    {
        Key = key;
    }

    public string Key { get; set; } = null!;

    /// <summary>
    /// The text is looked up once, when XAML evaluates the markup, so a later change of
    /// UIStrings.Culture does not alter it; an unset or empty key yields an empty string.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        if (!string.IsNullOrEmpty(Key))
            return UIStrings.Get(Key);

        return string.Empty;
    }
}
