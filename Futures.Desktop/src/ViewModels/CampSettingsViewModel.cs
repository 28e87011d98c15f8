/*
 * Loads each camp name and its keyword list from the config service into bindable items. Keyword
 * additions and removals are made only in memory and set IsModified. Save reloads the current
 * config, replaces only its CampSettings with the edited lists, writes it back and clears
 * IsModified.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Futures.Core.Services;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// Keeps camp keyword lists in memory and writes them to config only on Save; the camp analysis
/// reads the saved keywords at its next analysis.
/// </summary>
public class CampSettingsViewModel : BindableBase
{
    private readonly IConfigService _configService;
    private string _statusText = "就绪";
    private bool _isModified;

    public ObservableCollection<CampSettingItem> CampItems { get; } = new();

    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    public bool IsModified { get => _isModified; set => SetProperty(ref _isModified, value); }

    public ICommand SaveCommand { get; }
    public ICommand AddKeywordCommand { get; }

    public CampSettingsViewModel(IConfigService configService)
    {
        _configService = configService;
        SaveCommand = new DelegateCommand(Save);
        AddKeywordCommand = new DelegateCommand<CampSettingItem>(AddKeyword);
        LoadFromConfig();
    }

    private void LoadFromConfig()
    {
        // Clearing first means a repeated load replaces the items instead of appending duplicates;
        // each dictionary key becomes one CampName and its values are copied into that item's
        // Keywords.
        CampItems.Clear();
        var config = _configService.Load();
        foreach (var kv in config.CampSettings)
        {
            var item = new CampSettingItem { CampName = kv.Key };
            foreach (var kw in kv.Value)
                item.Keywords.Add(kw);
            CampItems.Add(item);
        }
        StatusText = $"已加载 {CampItems.Count} 个阵营配置";
        IsModified = false;
    }

    private void AddKeyword(CampSettingItem item)
    {
        // A null item or blank input does nothing; trimming makes " abc " and "abc" the same
        // keyword, so a duplicate leaves IsModified unchanged but the input box is still cleared.
        if (item == null || string.IsNullOrWhiteSpace(item.NewKeyword)) return;
        var kw = item.NewKeyword.Trim();
        if (!item.Keywords.Contains(kw))
        {
            item.Keywords.Add(kw);
            IsModified = true;
        }
        item.NewKeyword = "";
    }

    public void RemoveKeyword(CampSettingItem item, string keyword)
    {
        // IsModified is set even when the keyword was not in the list and nothing was removed.
        item.Keywords.Remove(keyword);
        IsModified = true;
    }

    private void Save()
    {
        // Reloading before writing keeps every other stored setting as it is on disk; ToDictionary
        // throws if two items share a CampName.
        var config = _configService.Load();
        config.CampSettings = CampItems.ToDictionary(c => c.CampName, c => c.Keywords.ToList());
        _configService.Save(config);
        IsModified = false;
        StatusText = "✅ 阵营配置已保存，下次分析时生效";
    }
}
