/*
 * Tracks play time as a stored base span plus the span of a running stopwatch, and refreshes the
 * bound text every 250 ms while running. Stop folds the stopwatch span into the base, so Elapsed
 * is always the base plus the current run. Typed text is parsed back into the base only while
 * stopped. ElapsedChanged fires on every refresh, and UserChanged fires only on toggle, reset and
 * edits. IsDirty stays set until Load or MarkSaved.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RoIncome.App.ViewModels;

/// <summary>
/// 経過タイマー。<see cref="Stopwatch"/> で計時し、250 ms 間隔の
/// <see cref="DispatcherTimer"/> で表示を更新する。
/// </summary>
public sealed partial class RunTimer : ObservableObject
{
    private readonly DispatcherTimer _tick;
    private readonly Stopwatch _stopwatch = new();
    private TimeSpan _base;
    /// <summary>
    /// True only while UpdateText writes Text, so OnTextChanged skips the timer's own formatting
    /// instead of parsing it back as an edit.
    /// </summary>
    private bool _updatingText;

    /// <summary>計時中かどうか。</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToggleLabel))]
    private bool _isRunning;

    [ObservableProperty]
    private string _text = "";

    [ObservableProperty]
    private bool _hasError;

    public RunTimer()
    {
        _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _tick.Tick += (_, _) => UpdateText();
        UpdateText();
    }

    /// <summary>経過時間の表示が更新されたとき（タイマー刻み・開始・停止・読み込み・直接編集）。</summary>
    public event EventHandler? ElapsedChanged;

    /// <summary>ユーザーが操作したとき（開始/一時停止トグル・リセット・直接編集）。
    /// <see cref="Start"/>／<see cref="Stop"/> を直接呼んだときは発火しない。</summary>
    public event EventHandler? UserChanged;

    public TimeSpan Elapsed => _base + _stopwatch.Elapsed;

    /// <summary>
    /// Truncates toward zero, so 90.9 s becomes 90.
    /// </summary>
    public int ElapsedSeconds => (int)Elapsed.TotalSeconds;

    /// <summary>最後に読み込んだ／保存した値から変わっているか（開始・リセット・編集のいずれかで true）。</summary>
    public bool IsDirty { get; private set; }

    /// <summary>
    /// Shows the resume label when paused with time already counted, and the start label only at
    /// zero.
    /// </summary>
    public string ToggleLabel => IsRunning ? "一時停止" : (Elapsed > TimeSpan.Zero ? "再開" : "開始");

    [RelayCommand]
    private void Toggle()
    {
        if (IsRunning) Stop();
        else Start();
        UserChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Start()
    {
        if (IsRunning) return;
        IsDirty = true;
        _stopwatch.Start();
        _tick.Start();
        IsRunning = true;
    }

    public void Stop()
    {
        if (!IsRunning) return;
        _stopwatch.Stop();
        // Adding the span and then resetting means the next Start measures only the new run;
        // without the reset, the earlier span would be added twice.
        _base += _stopwatch.Elapsed;
        _stopwatch.Reset();
        _tick.Stop();
        IsRunning = false;
        UpdateText();
    }

    // ユーザーの操作結果。リセット後も _base は ZERO のまま。
    [RelayCommand]
    private void Reset()
    {
        // Stop returns early when already stopped, so Reset and Load work in either state.
        Stop();
        _base = TimeSpan.Zero;
        IsDirty = true;
        UpdateText();
        UserChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>保存済みの値から復元する（停止状態で読み込む）。</summary>
    public void Load(int? seconds)
    {
        Stop();
        // A null value loads as zero.
        _base = TimeSpan.FromSeconds(seconds ?? 0);
        IsDirty = false;
        UpdateText();
    }

    /// <summary>保存した直後に呼ぶ。</summary>
    public void MarkSaved() => IsDirty = false;

    private void UpdateText()
    {
        _updatingText = true;
        Text = Format(Elapsed);
        _updatingText = false;
        // Freshly formatted text always parses, so any earlier error flag is cleared.
        HasError = false;
        OnPropertyChanged(nameof(ToggleLabel));
        ElapsedChanged?.Invoke(this, EventArgs.Empty);
    }

    private static string Format(TimeSpan t) =>
        $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}";

    // 1 要素=分、`M:SS`、`H:MM:SS` として解釈する。4 要素以上は受理しない。
    private static bool TryParse(string s, out TimeSpan t)
    {
        t = TimeSpan.Zero;
        s = s.Trim().Replace('：', ':');
        if (s.Length == 0) return true; // 空欄は 0 分として読む
        var parts = s.Split(':');
        // NumberStyles.None rejects signs and spaces, so negative parts fail.
        if (parts.Length > 3) return false;
        var n = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out n[i]))
                return false;
        }
        // Parts over 59 roll over, so "1:75" becomes 2 min 15 s.
        t = n.Length switch
        {
            1 => TimeSpan.FromMinutes(n[0]),
            2 => new TimeSpan(0, n[0], n[1]),
            _ => new TimeSpan(n[0], n[1], n[2]),
        };
        return true;
    }

    partial void OnTextChanged(string value)
    {
        // While running, typed edits are ignored and replaced by the next tick.
        if (_updatingText || IsRunning) return;
        if (TryParse(value, out var t))
        {
            _base = t;
            IsDirty = true;
            HasError = false;
            ElapsedChanged?.Invoke(this, EventArgs.Empty);
            UserChanged?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            // The base keeps its last valid value, and the invalid text stays as typed.
            HasError = true;
        }
    }
}

/// <summary>日別グラフの積み方の選択肢。 <c>Core.Services.StackMode</c> と対応する。</summary>
public sealed record StackOption(Core.Services.StackMode Mode, string Label);

/// <summary>グラフの凡例の 1 項目（名前と色）。</summary>
public sealed record LegendItem(string Name, Brush Color);
