/*
 * Builds the summary screen's state from the tracker data for the chosen date range. Any change to
 * a date, the price basis or the session merge option reruns SummaryBuilder and refills the day,
 * account and chart values from the new result. A stack mode change only rebuilds the chart and
 * legend from the cached _period. SelectedDay and ChartSelectedDate keep the day list and the
 * chart selection in step in both directions. Range presets set both dates under _suppress, so the
 * summary is rebuilt once.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RoIncome.Core.Services;

namespace RoIncome.App.ViewModels;

/// <summary>
/// 集計画面の ViewModel。
/// </summary>
public sealed partial class SummaryViewModel : ObservableObject
{
    private readonly TrackerService _svc;
    private PeriodSummary? _period;
    /// <summary>
    /// Only SetRange sets this. While it is true, the date and option change handlers skip Refresh.
    /// </summary>
    private bool _suppress;   // プリセット設定中の連鎖再計算を止める

    public ObservableCollection<DailySummary> Days { get; } = new();
    public ObservableCollection<AccountTotal> PeriodAccounts { get; } = new();

    /// <summary>積み上げグラフの内訳モードの選択肢。</summary>
    public IReadOnlyList<StackOption> StackOptions { get; } =
    [
        new(StackMode.Account,   "アカウント別"),
        new(StackMode.Character, "キャラ別"),
        new(StackMode.Total,       "合計のみ"),
    ];

    [ObservableProperty] private StackMode _stackMode = StackMode.Account;

    /// <summary>グラフの凡例（色見本＋名前）。アカウント／キャラ別のときだけ出る。</summary>
    public ObservableCollection<LegendItem> Legend { get; } = new();

    [ObservableProperty] private BarChartData? _chart;
    [ObservableProperty] private DateOnly? _chartSelectedDate;

    /// <summary>
    /// The default is seven days including today (today minus 6 through today), the same range as
    /// Last7Days.
    /// </summary>
    [ObservableProperty] private DateTime _fromDate = DateTime.Today.AddDays(-6);
    [ObservableProperty] private DateTime _toDate   = DateTime.Today;
    [ObservableProperty] private bool _useCurrentPrice;
    [ObservableProperty] private bool _mergeSessions = true;

    [ObservableProperty] private DailySummary? _selectedDay;
    [ObservableProperty] private long? _periodHourly;
    [ObservableProperty] private long _periodTotal;
    [ObservableProperty] private long _dailyAverage;
    [ObservableProperty] private string _periodDurationText = "";

    [ObservableProperty] private string _statusMessage = "";

    public SummaryViewModel(TrackerService svc, DisplaySettings settings)
    {
        _svc = svc;
        Settings = settings;
        Settings.PropertyChanged += OnSettingsChanged;
        // Settings must be assigned before this call because Refresh reads Settings.SaleMode.
        // Calling it here fills the collections before the view binds.
        Refresh();
    }

    public DisplaySettings Settings { get; }

    private void OnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // 売り方（NPC売り／露店売り）の切替で金額が変わるので、集計を引き直す
        if (e.PropertyName == nameof(DisplaySettings.SaleMode)) Refresh();
    }

    /// <summary>チャートを現在の期間・内訳モードから作り直す。期間・内訳の切替時に呼ぶ。</summary>
    private void RebuildChart()
    {
        // Guards against a stack mode change before any summary exists. The chart keeps its
        // previous value in that case.
        if (_period is null) return;
        Chart = ChartData.Build(_period, StackMode);

        Legend.Clear();
        // With a single series the legend stays empty. The swatches use the same ChartPalette
        // index as the bars, so the colours match.
        if (Chart.Series.Count > 1)   // 「合計のみ」や 1 件のときは凡例を出さない
            foreach (var s in Chart.Series)
                Legend.Add(new LegendItem(s.Name, Controls.ChartPalette.ForSeries(s.Index)));
    }

    // 日付ピッカー・チェックボックスの変更で即集計し直す。
    // プリセットの一括設定中は _suppress で止めている。
    partial void OnStackModeChanged(StackMode value) => RebuildChart();

    partial void OnChartSelectedDateChanged(DateOnly? value)
    {
        // Stops the round trip: OnSelectedDayChanged sets ChartSelectedDate back to the same date.
        // A date that is not in Days clears SelectedDay.
        if (value is null || SelectedDay?.Date == value) return;
        SelectedDay = Days.FirstOrDefault(d => d.Date == value);
    }
    partial void OnFromDateChanged(DateTime value)         => RefreshIfAllowed();
    partial void OnToDateChanged(DateTime value)           => RefreshIfAllowed();
    partial void OnUseCurrentPriceChanged(bool value)      => RefreshIfAllowed();
    partial void OnMergeSessionsChanged(bool value)        => RefreshIfAllowed();
    partial void OnSelectedDayChanged(DailySummary? value)
    {
        // Clearing the selection leaves the chart's selected date unchanged.
        if (value is not null) ChartSelectedDate = value.Date;
    }

    private void RefreshIfAllowed() { if (!_suppress) Refresh(); }

    public void Refresh()
    {
        var basis = UseCurrentPrice ? PriceBasis.Current : PriceBasis.Stored;
        _period = SummaryBuilder.Build(_svc.Data,
            DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate),
            new SummaryOptions(basis, Settings.SaleMode, MergeSessions));

        // 既に選択している日は、期間を変えても選択を保つ
        var selected = SelectedDay?.Date;
        Days.Clear();
        foreach (var d in _period.Days) Days.Add(d);
        // If the old date is still in the new period it stays selected. Otherwise the first day is
        // selected, or null when the period has no days.
        SelectedDay = Days.FirstOrDefault(d => d.Date == selected) ?? Days.FirstOrDefault();

        PeriodAccounts.Clear();
        foreach (var a in _period.Accounts) PeriodAccounts.Add(a);

        RebuildChart();
        PeriodTotal = _period.Amount;
        PeriodHourly = _period.Hourly;
        PeriodDurationText = _period.DurationText;
        // Integer division truncates, so a total of 1,000 over 3 days gives 333. The divisor is
        // the number of entries in Days, not the length of the range.
        DailyAverage = Days.Count > 0 ? PeriodTotal / Days.Count : 0;
        StatusMessage = "";
    }

    private void SetRange(DateTime from, DateTime to)
    {
        // Without this, setting FromDate would refresh with the new start date and the old end
        // date, and then ToDate would refresh again.
        _suppress = true;   // 日付のセットで連鎖再計算させず、最後に 1 回で済ませる
        FromDate = from;
        ToDate = to;
        _suppress = false;
        Refresh();
    }

    // プリセット
    [RelayCommand] private void Last7Days()  => SetRange(DateTime.Today.AddDays(-6), DateTime.Today);
    [RelayCommand] private void Last30Days() => SetRange(DateTime.Today.AddDays(-29), DateTime.Today);
    [RelayCommand] private void ThisMonth()
    {
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // The first day of next month minus one day is the last day of this month. For example, a
        // 30-day month ends on the 30th.
        SetRange(first, first.AddMonths(1).AddDays(-1));
    }

    [RelayCommand]
    private void CopyDay()
    {
        if (SelectedDay is null) return;
        // Formats with the current SaleMode, so the copied text matches what is on screen.
        System.Windows.Clipboard.SetText(SummaryText.FormatDay(SelectedDay, Settings.SaleMode));
        StatusMessage = $"{SelectedDay.Date:MM/dd} の集計をコピーしました";
    }

    [RelayCommand]
    private void CopyPeriod()
    {
        if (_period is null) return;
        // Copies the cached summary, which is the one on screen, rather than computing it again.
        System.Windows.Clipboard.SetText(SummaryText.FormatPeriod(_period, Settings.SaleMode));
        StatusMessage = "期間の集計をコピーしました";
    }
}
