/*
 * Backs the settings screen by loading one AppConfig through IConfigService and exposing its
 * fields as bindable properties whose setters write straight into that object and raise change
 * notifications. Quote sources are edited as separate QuoteSourceEditItem copies in an observable
 * collection and are written back into the config only on save. Load runs from the constructor and
 * from LoadCommand, replacing the whole config and rebuilding the source list. Save fires
 * BeforeSave, copies the sources back, persists the config, tells the Tushare client to reload and
 * then shows a message box; nothing typed into the properties is stored until then.
 */
using Futures.Core.Data;
using Futures.Core.Services;
using Futures.Core.Tushare;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Futures.Desktop.ViewModels
{
    public class SettingsViewModel : BindableBase
    {
        private readonly IConfigService _configService;
        private readonly TushareApiClient _tushare;

        /// <summary>
        /// Starts as a new AppConfig so the getters work before Load, and Load replaces it
        /// wholesale.
        /// </summary>
        private AppConfig _config = new();

        public string PgHost        { get => _config.PgHost;        set { _config.PgHost        = value; RaisePropertyChanged(); } }
        public int    PgPort        { get => _config.PgPort;        set { _config.PgPort        = value; RaisePropertyChanged(); } }
        public string PgDatabase    { get => _config.PgDatabase;    set { _config.PgDatabase    = value; RaisePropertyChanged(); } }
        public string PgUser        { get => _config.PgUser;        set { _config.PgUser        = value; RaisePropertyChanged(); } }
        public string PgPassword    { get => _config.PgPassword;    set { _config.PgPassword    = value; RaisePropertyChanged(); } }
        public string TqUser        { get => _config.TqUser;        set { _config.TqUser        = value; RaisePropertyChanged(); } }
        public string TqPassword    { get => _config.TqPassword;    set { _config.TqPassword    = value; RaisePropertyChanged(); } }
        public string TushareToken     { get => _config.TushareToken;        set { _config.TushareToken        = value; RaisePropertyChanged(); } }
        /// <summary>
        /// A null URL is shown as an empty string, but the setter stores whatever the view passes,
        /// so after editing an unset URL may be saved as "" rather than null.
        /// </summary>
        public string TushareProxyUrl  { get => _config.TushareProxyUrl ?? ""; set { _config.TushareProxyUrl = value; RaisePropertyChanged(); } }

        public bool TushareProxyEnabled  { get => _config.TushareProxyEnabled;  set { _config.TushareProxyEnabled  = value; RaisePropertyChanged(); } }
        public bool TushareBypassSsl     { get => _config.TushareBypassSsl;     set { _config.TushareBypassSsl        = value; RaisePropertyChanged(); } }
        public bool TushareUseHostHeader { get => _config.TushareUseHostHeader; set { _config.TushareUseHostHeader    = value; RaisePropertyChanged(); } }
        public int    RefreshInterval { get => _config.RefreshInterval;     set { _config.RefreshInterval     = value; RaisePropertyChanged(); } }
        public string UpdateServerUrl { get => _config.UpdateServerUrl ?? ""; set { _config.UpdateServerUrl = value; RaisePropertyChanged(); } }

        public string ReportServerUrl { get => _config.ReportServerUrl ?? ""; set { _config.ReportServerUrl = value; RaisePropertyChanged(); } }
        public bool EnableErrorReporting { get => _config.EnableErrorReporting; set { _config.EnableErrorReporting = value; RaisePropertyChanged(); } }

        // ── 数据服务器 ────────────────────────────────────────────────────
        public string DataServerUrl   { get => _config.DataServerUrl ?? "";       set { _config.DataServerUrl   = value; RaisePropertyChanged(); } }
        public string DataServerApiKey { get => _config.DataServerApiKey ?? "";    set { _config.DataServerApiKey = value; RaisePropertyChanged(); } }

        // ── 行情模式（v1.0.35） ──────────────────────────────────────────
        public string QuoteMode
        {
            get => _config.QuoteMode ?? "TQ";
            // IsCtpMode also needs a notification here because it is computed from QuoteMode and
            // has no setter of its own to raise one.
            set { _config.QuoteMode = value; RaisePropertyChanged(); RaisePropertyChanged(nameof(IsCtpMode)); }
        }
        /// <summary>
        /// True only for "CTP" and "AUTO", so "TQ", "DISABLED", any other string and a null
        /// QuoteMode (read as "TQ") all give false.
        /// </summary>
        public bool IsCtpMode => QuoteMode == "CTP" || QuoteMode == "AUTO";
        /// <summary>
        /// These setters use the null-forgiving operator and depend on Load having filled in
        /// CtpConfig, while the getters fall back to "" when it is null.
        /// </summary>
        public string CtpBrokerId  { get => _config.CtpConfig?.BrokerId  ?? "";   set { _config.CtpConfig!.BrokerId  = value; RaisePropertyChanged(); } }
        public string CtpUserId    { get => _config.CtpConfig?.UserId    ?? "";   set { _config.CtpConfig!.UserId    = value; RaisePropertyChanged(); } }
        public string CtpPassword  { get => _config.CtpConfig?.Password  ?? "";   set { _config.CtpConfig!.Password  = value; RaisePropertyChanged(); } }
        public string CtpMdFront   { get => _config.CtpConfig?.MdFront   ?? "";   set { _config.CtpConfig!.MdFront   = value; RaisePropertyChanged(); } }
        public string CtpAppId     { get => _config.CtpConfig?.AppId     ?? "";   set { _config.CtpConfig!.AppId     = value; RaisePropertyChanged(); } }
        public string CtpAuthCode  { get => _config.CtpConfig?.AuthCode  ?? "";   set { _config.CtpConfig!.AuthCode  = value; RaisePropertyChanged(); } }
        /// <summary>
        /// Key is what gets stored in QuoteMode; Value is only shown. Pairs rather than tuples, so the
        /// view can bind their properties.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, string>> QuoteModeOptions { get; } = new KeyValuePair<string, string>[]
        {
            new("TQ", "天勤（本地采集器）"),
            new("CTP", "CTP（自算 Greeks/IV）"),
            new("AUTO", "CTP 优先，天勤兜底"),
            new("DISABLED", "禁用实时（仅日线分析）"),
        };

        /// <summary>
        /// Working copies, so edits here leave _config.QuoteSources untouched until Save replaces
        /// that list.
        /// </summary>
        public ObservableCollection<QuoteSourceEditItem> QuoteSources { get; } = new();

        /// <summary>
        /// Raised first in Save, before the sources are copied and the config is written, so any
        /// property changes a handler makes are included in what gets saved.
        /// </summary>
        public event Action? BeforeSave;

        public DelegateCommand LoadCommand { get; }
        public DelegateCommand SaveCommand { get; }
        public DelegateCommand<QuoteSourceEditItem> TestQuoteSourceCommand { get; }
        public DelegateCommand AddQuoteSourceCommand { get; }

        public SettingsViewModel(IConfigService configService, TushareApiClient tushare)
        {
            _configService = configService;
            _tushare = tushare;
            LoadCommand = new DelegateCommand(Load);
            SaveCommand = new DelegateCommand(Save);
            // Because the lambda is async, the command returns before the test completes, and the
            // result arrives later through item.TestResult.
            TestQuoteSourceCommand = new DelegateCommand<QuoteSourceEditItem>(async item => await TestQuoteSourceAsync(item));
            AddQuoteSourceCommand = new DelegateCommand(AddQuoteSource);
            // Loading here gives the view model the stored settings as soon as it is constructed,
            // without waiting for LoadCommand.
            Load();
        }

        private void Load()
        {
            _config = _configService.Load();
            // A settings file holding "CtpConfig": null would make the CTP setters (and so Save,
            // through BeforeSave) throw.
            _config.CtpConfig ??= new CtpConfig();
            // A null property name signals that every property changed, so all bindings reread
            // from the new _config in one notification.
            RaisePropertyChanged(null);
            QuoteSources.Clear();
            // A null source list is treated as empty.
            foreach (var source in _config.QuoteSources ?? new List<QuoteSourceConfig>())
            {
                QuoteSources.Add(new QuoteSourceEditItem
                {
                    Id = source.Id,
                    Name = source.Name,
                    Host = source.Host,
                    Port = source.Port,
                    Priority = source.Priority,
                    IsEnabled = source.IsEnabled
                });
            }
            // Keeps at least one editable row, so with no stored sources the list starts with
            // "source-1".
            if (QuoteSources.Count == 0)
                AddQuoteSource();
        }

        private void AddQuoteSource()
        {
            // The number is the row count plus one, so with two rows the new one gets id
            // "source-3". Ids are not checked for uniqueness, so a loaded source already called
            // "source-3" would end up sharing its id with the new row.
            var number = QuoteSources.Count + 1;
            QuoteSources.Add(new QuoteSourceEditItem
            {
                Id = $"source-{number}",
                Name = $"数据源 {number}",
                Host = "127.0.0.1",
                Port = 7751,
                Priority = 0,
                IsEnabled = true
            });
        }

        private async Task TestQuoteSourceAsync(QuoteSourceEditItem? item)
        {
            // A null command parameter does nothing.
            if (item == null) return;
            item.TestResult = "测试中…";
            // Builds the data source from the row's current, unsaved values, so a host and port
            // can be checked before Save.
            var ds = new QuoteServerDataSource(item.ToConfig());
            var ok = await ds.TestConnectionAsync();
            item.TestResult = ok ? "✅ 可达" : "❌ 不可达";
        }

        private void Save()
        {
            BeforeSave?.Invoke();
            // Replaces the stored list, so the saved contents and order are exactly those of the
            // collection.
            _config.QuoteSources = QuoteSources.Select(s => s.ToConfig()).ToList();
            _configService.Save(_config);

            // Runs only after the config has been written, so the Tushare client reloads after the
            // new settings are saved.
            _tushare.ReloadConfig();

            System.Windows.MessageBox.Show("Settings saved successfully!",
                "Success", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }
}
