/*
 * Drives the income entry screen. The chosen date, character, place and, for outdoor places, run
 * decide which stored record is shown as editable lines. Refresh rebuilds the option lists while
 * _suppress is set and then reloads once; later selection changes reach LoadEntry through the
 * generated change hooks. Each line edit recalculates the totals and restarts an 800 ms timer,
 * whose tick hands all lines to TrackerService.SaveRecord. _context fixes which date, character,
 * place and record that save belongs to, and LoadEntry flushes pending edits before it replaces
 * the lines.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RoIncome.Core.Models;
using RoIncome.Core.Services;

namespace RoIncome.App.ViewModels;

/// <summary>
/// 入力画面。キャラ×狩場×日の記録を読み込み、変更は自動で保存する。
/// 野外は回ごとに記録し、MDは1件を上書きする。
/// </summary>
public sealed partial class InputViewModel : ObservableObject
{
    /// <summary>
    /// Sorts item names within a category using ja-JP rules that ignore case, kana type and width,
    /// so hiragana and katakana or full-width and half-width spellings of one name compare as
    /// equal.
    /// </summary>
    private static readonly StringComparer NameComparer = StringComparer.Create(
        CultureInfo.GetCultureInfo("ja-JP"),
        CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth);

    private readonly TrackerService _svc;
    /// <summary>
    /// True while several selections are rewritten at once. ReloadAll and the place and session
    /// hooks return early while it is set, so a single reload runs at the end instead of one per
    /// assignment.
    /// </summary>
    private bool _suppress;

    [ObservableProperty] private DateTime _selectedDate = DateTime.Today;
    [ObservableProperty] private CharacterOption? _selectedCharacter;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFieldSelected))]
    private PlaceRow? _selectedPlace;
    /// <summary>野外の「何回目」。RecordId が null の項目は新しい回として記録する。</summary>
    [ObservableProperty] private SessionOption? _selectedSession;
    /// <summary>追加行で選ばれているアイテム（行追加ボタンの対象）。</summary>
    [ObservableProperty] private NamedEntry? _selectedAddItem;
    /// <summary>
    /// Mirrors TotalNpc or TotalVend, depending on the current sale mode. Both sums are always kept
    /// so either can be shown.
    /// </summary>
    [ObservableProperty] private long _total;
    [ObservableProperty] private long _totalNpc;
    [ObservableProperty] private long _totalVend;
    /// <summary>
    /// The day's sum for the selected character only, while DayTotal covers every record on that
    /// date.
    /// </summary>
    [ObservableProperty] private long _characterDayTotal;
    [ObservableProperty] private long _dayTotal;
    /// <summary>
    /// Enables DeleteCommand, so the delete button only works while a stored record is loaded.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private bool _isExistingRecord;
    /// <summary>
    /// The target of the next automatic save. It is null while no character and place are loaded,
    /// so MarkDirty ignores edits then. After a save it carries the saved record's Id, so later
    /// saves update that record instead of creating another.
    /// </summary>
    private EntryContext? _context;
    private readonly DispatcherTimer _autoSaveTimer;
    /// <summary>
    /// Set by MarkDirty and cleared by CancelAutoSave. FlushAutoSave writes only while it is true.
    /// </summary>
    private bool _autoSaveDirty;

    public ObservableCollection<CharacterOption> Characters { get; } = new();
    public ObservableCollection<PlaceRow> Places { get; } = new();
    public ObservableCollection<SessionOption> Sessions { get; } = new();
    public ObservableCollection<InputLineViewModel> Lines { get; } = new();
    /// <summary>追加行で選べるアイテム（カテゴリ順・名前順）。</summary>
    public ObservableCollection<NamedEntry> AddableItems { get; } = new();
    [ObservableProperty] private string _hourlyText = "";
    public RunTimer Timer { get; } = new();
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _hasGuide;
    [ObservableProperty] private string _guideSummary = "";
    [ObservableProperty] private string _guideNotes = "";

    public InputViewModel(TrackerService svc, DisplaySettings settings)
    {
        _svc = svc;
        Settings = settings;
        Settings.PropertyChanged += OnSettingsChanged;
        // Every elapsed-time tick refreshes the hourly rate, which divides Total by the elapsed
        // time.
        Timer.ElapsedChanged += (_, _) => UpdateHourly();
        // Changes the user makes to the timer count as edits, so the run's duration is saved with
        // the lines.
        Timer.UserChanged += (_, _) => MarkDirty();
        // Debounce interval: a save happens 800 ms after the last change, not on every keystroke.
        _autoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        _autoSaveTimer.Tick += (_, _) => FlushAutoSave();
        Refresh();
    }

    public DisplaySettings Settings { get; }

    /// <summary>野外か（野外の行だけ「何回目」を出す）。</summary>
    public bool IsFieldSelected => SelectedPlace?.Kind == PlaceKind.Field;

    /// <summary>
    /// All service lookups use this date-only form, so the time part of SelectedDate never matters.
    /// </summary>
    private DateOnly Date => DateOnly.FromDateTime(SelectedDate);
    private SaleMode Sale => Settings.SaleMode;

    public void Refresh()
    {
        var charId = SelectedCharacter?.Id;
        var placeId = SelectedPlace?.Id;
        var sessionId = SelectedSession?.RecordId;
        var date = SelectedDate;
        // Snapshot of the on-screen values keyed by item, taken before the reload rebuilds Lines.
        var preserveLines = Lines.DistinctBy(l => l.ItemId).ToDictionary(l => l.ItemId, l => (l.Quantity, l.NpcPrice, l.VendPrice, l.IsSold));

        _suppress = true;
        try
        {
            Characters.Clear();
            foreach (var a in _svc.Data.Accounts)
                foreach (var ch in a.Characters)
                    Characters.Add(new(ch.Id, $"{a.Name} / {ch.Name}"));

            Places.Clear();
            // Places are grouped by kind; OrderBy is stable, so places of the same kind keep their
            // stored order.
            foreach (var p in _svc.Data.Places.OrderBy(p => p.Kind))
                Places.Add(new(p));

            AddableItems.Clear();
            foreach (var it in _svc.Data.Items.OrderBy(i => _svc.CategoryOrder(i.CategoryId)).ThenBy(i => i.Name))
                AddableItems.Add(new(it.Id, it.Name));

            // Reselects the previous character and place by Id, falling back to the first entry,
            // or null when the list is empty.
            SelectedCharacter = Characters.FirstOrDefault(c => c.Id == charId) ?? Characters.FirstOrDefault();
            SelectedPlace = Places.FirstOrDefault(p => p.Id == placeId) ?? Places.FirstOrDefault();
        }
        finally
        {
            _suppress = false;
        }

        // Passes the previous run's Id so the same outdoor run reopens after the lists are
        // rebuilt.
        ReloadAll(sessionId);

        // マスタ再読込で組み合わせが変わらず、記録の再取得だけのとき：
        // 手入力中の値(数量・編集した値段)を上書きしない。一度も保存していない数量も復元する
        if (SelectedCharacter?.Id == charId && SelectedPlace?.Id == placeId
            && SelectedSession?.RecordId == sessionId && SelectedDate == date)
        {
            // Only items still on screen get their values back; lines new after the reload keep
            // the loaded values.
            foreach (var l in Lines)
                if (preserveLines.TryGetValue(l.ItemId, out var v))
                {
                    l.Quantity = v.Quantity;
                    l.NpcPrice = v.NpcPrice;
                    l.VendPrice = v.VendPrice;
                    l.IsSold = v.IsSold;
                }
        }
    }

    private void OnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DisplaySettings.SaleMode)) return;

        // A sale-mode switch changes every amount shown. That covers line subtotals, totals, place
        // statuses, day totals and the run labels, which embed TotalFor(Sale). RebuildSessions
        // keeps the current run selected without reloading the lines.
        foreach (var l in Lines) l.NotifySaleModeChanged();
        RecalcTotal();
        UpdatePlaceStatuses();
        UpdateDayTotals();
        RebuildSessions(SelectedSession?.RecordId);
    }

    /// <summary>
    /// 状態表示と記録を読み直す。選択をまとめて書き換えている間（_suppress）は何もしない。
    /// </summary>
    private void ReloadAll(Guid? recordId)
    {
        if (_suppress) return;
        UpdatePlaceStatuses();
        UpdateDayTotals();
        LoadEntry(recordId);
    }

    // ---- 状態表示 ----

    /// <summary>選んだ日の狩場ごとの記録状況（野外は回数、MDは合計）。</summary>
    private void UpdatePlaceStatuses()
    {
        // Without a character, the empty list leaves every place unmarked with a blank status.
        var records = SelectedCharacter is null
            ? new List<RunRecord>()
            : _svc.RecordsOf(Date, SelectedCharacter.Id).ToList();

        foreach (var row in Places)
        {
            var recs = records.Where(r => r.PlaceId == row.Id).ToList();
            row.IsDone = recs.Count > 0;
            var total = recs.Sum(r => r.TotalFor(Sale));
            // An outdoor place with two runs totalling 12,000 shows "2回 12,000 z". An MD place keeps
            // one record, so only its sum is shown.
            row.Status = recs.Count == 0
                ? ""
                : row.Kind == PlaceKind.Memorial
                    ? $"{total:N0} z"
                    : $"{recs.Count}回 {total:N0} z";
        }
    }

    private void UpdateDayTotals()
    {
        CharacterDayTotal = SelectedCharacter is null
            ? 0
            : _svc.RecordsOf(Date, SelectedCharacter.Id).Sum(r => r.TotalFor(Sale));
        // Sums the records of every character on this date.
        DayTotal = _svc.Data.Records.Where(r => r.Date == Date).Sum(r => r.TotalFor(Sale));
    }

    // ---- セッション（野外「何回目」）----

    private static readonly SessionOption NewSession = new(null, "（新しい回として記録）");

    /// <summary>
    /// そのキャラ×狩場×日の回の一覧を作り直し、指定の回（無ければ新しい回）を選ぶ。
    /// </summary>
    private void RebuildSessions(Guid? selectRecordId)
    {
        // Restores the previous flag instead of false, so a call made while suppression is already
        // on keeps it on.
        var prev = _suppress;
        _suppress = true;
        try
        {
            Sessions.Clear();
            // The selection is cleared first, so the early return for a missing character, a
            // missing place or a non-outdoor place leaves no run selected.
            SelectedSession = null;
            if (SelectedCharacter is null || SelectedPlace is null || !IsFieldSelected) return;

            Sessions.Add(NewSession);
            foreach (var r in _svc.SessionsOf(Date, SelectedCharacter.Id, SelectedPlace.Id))
            {
                // The duration is appended only when the record has one.
                var dur = r.DurationSeconds is int d ? "  " + TimeMath.Format(d) : "";
                Sessions.Add(new(r.Id, $"{r.Sequence}回目  {r.TotalFor(Sale):N0} z{dur}"));
            }
            // Falls back to the new-run entry when no Id is given or the record no longer exists.
            SelectedSession = Sessions.FirstOrDefault(o => o.RecordId == selectRecordId) ?? NewSession;
        }
        finally
        {
            _suppress = prev;
        }
    }

    private void ClearSessions()
    {
        // Same save-and-restore of _suppress as RebuildSessions, so clearing the selection does
        // not trigger a reload.
        var prev = _suppress;
        _suppress = true;
        Sessions.Clear();
        SelectedSession = null;
        _suppress = prev;
    }

    // ---- 1件の記録の読込・保存 ----

    private void LoadEntry(Guid? recordId)
    {
        // アイテム構成が変わる前に、開いていた回へ残りを保存しておく
        FlushAutoSave();
        // With the context cleared, any MarkDirty call before the new context is set returns
        // early, so rebuilding the lines queues no save.
        _context = null;

        ShowGuide(SelectedPlace is null ? null : _svc.FindPlace(SelectedPlace.Id)?.Guide);

        Lines.Clear();
        IsExistingRecord = false;
        StatusMessage = "";

        // No character or place: the list stays empty and no context is set, so nothing can be
        // saved.
        if (SelectedCharacter is null || SelectedPlace is null)
        {
            ClearSessions();
            RecalcTotal();
            return;
        }
        var place = _svc.FindPlace(SelectedPlace.Id);
        if (place is null)
        {
            RecalcTotal();
            return;
        }

        RunRecord? existing;
        // An MD place keeps one record per character, place and day, so the first stored one is
        // reopened and overwritten.
        if (place.Kind == PlaceKind.Memorial)
        {
            ClearSessions();
            existing = _svc.SessionsOf(Date, SelectedCharacter.Id, place.Id).FirstOrDefault();
        }
        else
        {
            // For outdoor places the run list decides the record: the requested run, or the
            // new-run entry with no record.
            RebuildSessions(recordId);
            existing = SelectedSession?.RecordId is { } id ? _svc.FindRecord(id) : null;
        }

        var lines = existing?.Lines.DistinctBy(l => l.ItemId).ToDictionary(l => l.ItemId) ?? new Dictionary<Guid, RecordLine>();
        var items = _svc.Data.Items.ToDictionary(i => i.Id);

        // 表示リストは狩場の出現アイテムだけ。記録済みで今は外れているものも末尾に出す
        var rows = new List<InputLineViewModel>();
        // Place item ids that are absent from the item master are skipped.
        foreach (var it in place.ItemIds.Where(items.ContainsKey).Select(id => items[id]))
        {
            lines.TryGetValue(it.Id, out var saved);
            // Saved values win; otherwise the quantity starts at 0 and the prices and sold flag
            // come from the item master.
            rows.Add(CreateLine(it.Id, it.Name, CategoryNameOf(it), _svc.CategoryOrder(it.CategoryId),
                saved?.Quantity ?? 0, saved?.NpcPrice ?? it.NpcPrice, saved?.VendPrice ?? it.VendPrice, saved?.IsSold ?? it.SellByDefault));
        }
        if (existing is not null)
        {
            // Recorded lines whose item is no longer listed for the place are appended under their
            // saved name, so the next save keeps them. "(削除済み)" marks items gone from the master.
            foreach (var ln in existing.Lines.Where(l => !place.ItemIds.Contains(l.ItemId)))
            {
                items.TryGetValue(ln.ItemId, out var it);
                rows.Add(CreateLine(ln.ItemId, ln.ItemName, it is null ? "(削除済み)" : CategoryNameOf(it),
                    _svc.CategoryOrder(it?.CategoryId), ln.Quantity, ln.NpcPrice, ln.VendPrice, ln.IsSold));
            }
        }

        // カテゴリ順、カテゴリ内は名前順に並べる（アイテム編集画面と同じ）
        rows.Sort(CompareLines);
        foreach (var r in rows) Lines.Add(r);

        // 計測中や未保存の計測があるときは、記録の時間で上書きしない
        if (!Timer.IsRunning && !Timer.IsDirty) Timer.Load(existing?.DurationSeconds);

        // A null record Id here means the first automatic save creates a new record.
        _context = new(Date, SelectedCharacter.Id, place.Id, place.Kind, existing?.Id);
        IsExistingRecord = existing is not null;
        StatusMessage = existing is null
            ? ""
            : place.Kind == PlaceKind.Memorial
                ? "記録済みです（変更は自動で保存されます）"
                : $"{existing.Sequence}回目を編集中（変更は自動で保存されます）";
        RecalcTotal();
    }

    // 変更があったら少し待ってから書き出す（値に触る都度は保存しない）。
    private void MarkDirty()
    {
        // Edits without a loaded context are ignored.
        if (_context is null) return;
        _autoSaveDirty = true;
        // Stop followed by Start restarts the interval. Edits arriving less than 800 ms apart
        // therefore keep postponing the save and end in one write.
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }

    /// <summary>保留中の自動保存を取り消す（手動の保存・削除の前に呼ぶ）。</summary>
    private void CancelAutoSave()
    {
        _autoSaveTimer.Stop();
        _autoSaveDirty = false;
    }

    /// <summary>保留中の変更があれば書き出す。</summary>
    public void FlushAutoSave()
    {
        if (!_autoSaveDirty) return;
        // Cancelling first keeps the timer from firing again for the same change.
        CancelAutoSave();

        var ctx = _context;
        if (ctx is null) return;

        // 一度も記録のない目的地で数量が空のままなら新規の記録を作らない
        if (ctx.RecordId is null && Lines.All(l => l.Quantity == 0)) return;

        // Every line is sent, including zero quantities, along with the timer's elapsed seconds.
        var record = _svc.SaveRecord(ctx.RecordId, ctx.Date, ctx.CharacterId, ctx.PlaceId,
            Lines.Select(l => new LineInput(l.ItemId, l.Quantity, l.NpcPrice, l.VendPrice, l.IsSold)),
            Timer.ElapsedSeconds);
        // While the timer runs, the time stays unsaved, so LoadEntry will not overwrite it with a
        // stored duration.
        if (!Timer.IsRunning) Timer.MarkSaved();

        // Keeps the new record's Id, so the next flush of a newly created run updates it instead
        // of adding a second run.
        _context = ctx with { RecordId = record.Id };
        UpdatePlaceStatuses();
        UpdateDayTotals();

        // 画面を離れた後に遅れて発火した場合は、表示中の組み合わせだけ行を上書きする
        if (SelectedPlace?.Id == ctx.PlaceId && SelectedCharacter?.Id == ctx.CharacterId && Date == ctx.Date)
        {
            // 回の一覧を更新して金額を合わせる
            if (ctx.Kind == PlaceKind.Field) RebuildSessions(record.Id);
            // Delete becomes available once the record exists.
            IsExistingRecord = true;
            StatusMessage = ctx.Kind == PlaceKind.Field
                ? $"{record.Sequence}回目を自動保存しました（{DateTime.Now:HH:mm:ss}）"
                : $"自動保存しました（{DateTime.Now:HH:mm:ss}）";
        }
    }

    /// <summary>狩場の注意メモを表示する。空のメモはエリアを出さない。</summary>
    private void ShowGuide(PlaceGuide? guide)
    {
        if (guide is null || guide.IsEmpty)
        {
            HasGuide = false;
            GuideSummary = "";
            GuideNotes = "";
            return;
        }
        var parts = new List<string>();
        // Only non-blank guide fields are listed. With just armor and weapon set, the summary
        // reads "鎧: A   /   武器: B".
        if (!string.IsNullOrWhiteSpace(guide.ArmorElement)) parts.Add("鎧: " + guide.ArmorElement);
        if (!string.IsNullOrWhiteSpace(guide.GarmentResist)) parts.Add("肩: " + guide.GarmentResist);
        if (!string.IsNullOrWhiteSpace(guide.WeaponElement)) parts.Add("武器: " + guide.WeaponElement);
        GuideSummary = string.Join("   /   ", parts);
        GuideNotes = guide.Notes;
        HasGuide = true;
    }

    /// <summary>
    /// Items whose category cannot be found are shown under "(未分類)".
    /// </summary>
    private string CategoryNameOf(Item item) =>
        _svc.FindCategory(item.CategoryId)?.Name ?? "(未分類)";

    private InputLineViewModel CreateLine(Guid id, string name, string category, int categoryOrder,
        int qty, long npc, long vend, bool isSold)
    {
        // The line reads the sale mode through a delegate, so it follows later setting changes.
        // Its edits call OnLineChanged, and its sold flag is written back to the item master.
        return new InputLineViewModel(id, name, category, qty, npc, vend, isSold, () => Sale, OnLineChanged,
            (itemId, sold) => _svc.SetSellByDefault(itemId, sold))
        {
            CategoryOrder = categoryOrder
        };
    }

    /// <summary>アイテム編集画面と同じ並び：カテゴリ順の次に名前順。</summary>
    private static int CompareLines(InputLineViewModel a, InputLineViewModel b)
    {
        var byCategory = a.CategoryOrder.CompareTo(b.CategoryOrder);
        // Same category order first, then the ja-JP name comparison.
        return byCategory != 0 ? byCategory : NameComparer.Compare(a.ItemName, b.ItemName);
    }

    private void OnLineChanged()
    {
        RecalcTotal();
        // Totals refresh at once, but the save waits for the debounce timer.
        MarkDirty();
    }

    private void RecalcTotal()
    {
        // Both totals are computed whatever the mode, and Total then picks one.
        TotalNpc = Lines.Sum(l => l.SubtotalFor(SaleMode.Npc));
        TotalVend = Lines.Sum(l => l.SubtotalFor(SaleMode.Vend));
        Total = Sale == SaleMode.Npc ? TotalNpc : TotalVend;
        UpdateHourly();
    }

    private void UpdateHourly()
    {
        var secs = Timer.Elapsed.TotalSeconds;
        HourlyText = secs < 1
            ? ""
            : $"{Total * 3600 / secs:N0} z/h";
    }

    // ---- コマンド ----

    [RelayCommand]
    private void Save()
    {
        if (SelectedCharacter is null || SelectedPlace is null)
        {
            StatusMessage = "キャラと狩場を選択してください";
            return;
        }
        // Any pending automatic save is dropped because this save writes the same lines now.
        CancelAutoSave();
        // The timer stops first so the saved duration is final.
        Timer.Stop();
        // Uses the loaded record's Id: the open run or MD record, or null to create a new one.
        var record = _svc.SaveRecord(_context?.RecordId, Date, SelectedCharacter.Id, SelectedPlace.Id,
            Lines.Select(l => new LineInput(l.ItemId, l.Quantity, l.NpcPrice, l.VendPrice, l.IsSold)),
            Timer.ElapsedSeconds);
        Timer.MarkSaved();
        UpdatePlaceStatuses();
        UpdateDayTotals();
        // Reloads with the saved record selected. The automatic save was cancelled, so the flush
        // inside LoadEntry writes nothing.
        LoadEntry(record.Id);
        // The hourly text is read after the reload, so it reflects the saved lines.
        var hourly = HourlyText.Length > 0 ? " / 時給 " + HourlyText : "";
        StatusMessage = record.PlaceKind == PlaceKind.Field
            ? $"{record.Sequence}回目として保存しました（{Total:N0} z{hourly}）"
            : $"保存しました（{Total:N0} z{hourly}）";
    }

    [RelayCommand(CanExecute = nameof(IsExistingRecord))]
    private void Delete()
    {
        if (SelectedCharacter is null || SelectedPlace is null) return;
        // Outdoor places delete the selected run, and nothing happens on the new-run entry. An
        // MD place deletes its single record for the day.
        var id = IsFieldSelected
            ? SelectedSession?.RecordId
            : _svc.SessionsOf(Date, SelectedCharacter.Id, SelectedPlace.Id).FirstOrDefault()?.Id;
        if (id is not { } recordId) return;

        CancelAutoSave();
        _svc.DeleteRecord(recordId);
        // The timer is reset before LoadEntry, so the deleted run's time is not carried into the
        // next one.
        Timer.Load(null);
        UpdatePlaceStatuses();
        UpdateDayTotals();
        // Opens an empty entry; for outdoor places this is the new-run entry.
        LoadEntry(null);
        StatusMessage = "記録を削除しました";
    }

    /// <summary>野外用：計測を0に戻し、新しい回として計測を始める。</summary>
    [RelayCommand]
    private void StartNextSession()
    {
        if (!IsFieldSelected) return;
        // Flushing before Timer.Load keeps the current run's elapsed seconds in its last save; the
        // reset would otherwise be saved.
        FlushAutoSave();
        Timer.Load(null);
        LoadEntry(null);
        // Timing starts only after the empty run is loaded, so LoadEntry sees a stopped timer.
        Timer.Start();
        StatusMessage = "新しい回の計測を開始しました";
    }

    [RelayCommand]
    private void AddLine()
    {
        if (SelectedAddItem is null || SelectedPlace is null) return;
        // Each item may appear only once in the list.
        if (Lines.Any(l => l.ItemId == SelectedAddItem.Id))
        {
            StatusMessage = $"「{SelectedAddItem.Name}」は既に一覧にあります";
            return;
        }
        var item = _svc.FindItem(SelectedAddItem.Id);
        if (item is null) return;

        // その狩場の出現アイテムにも登録する
        _svc.AddItemToPlace(SelectedPlace.Id, item.Id);

        var line = CreateLine(item.Id, item.Name, CategoryNameOf(item), _svc.CategoryOrder(item.CategoryId),
            0, item.NpcPrice, item.VendPrice, item.SellByDefault);
        var pos = 0;
        while (pos < Lines.Count && CompareLines(Lines[pos], line) <= 0) pos++;
        Lines.Insert(pos, line);   // カテゴリ順・名前順の並びを保つ

        StatusMessage = $"「{item.Name}」を追加しました（{SelectedPlace.Name} の出現アイテムにも登録）";
        SelectedAddItem = null;
    }

    [RelayCommand]
    private void ApplyCurrentPrices()
    {
        var items = _svc.Data.Items.ToDictionary(i => i.Id);
        foreach (var l in Lines)
            if (items.TryGetValue(l.ItemId, out var it))
            {
                // Lines whose item is gone from the master keep their own prices.
                l.NpcPrice = it.NpcPrice;
                l.VendPrice = it.VendPrice;
            }
        StatusMessage = "価格をマスタの値にしました（保存で確定）";
    }

    [RelayCommand]
    private void ClearQuantities()
    {
        // Every quantity goes back to 0, while prices and sold flags stay as they are.
        foreach (var l in Lines) l.Quantity = 0;
    }

    [RelayCommand]
    private void PreviousDay()
    {
        // Changing the date fires OnSelectedDateChanged, which reloads the statuses, totals and an
        // empty entry.
        SelectedDate = SelectedDate.AddDays(-1);
    }

    [RelayCommand]
    private void NextDay()
    {
        SelectedDate = SelectedDate.AddDays(1);
    }

    [RelayCommand]
    private void Today()
    {
        SelectedDate = DateTime.Today;
    }

    /// <summary>
    /// Date and character changes alter the per-day statuses and totals, so they take the full
    /// reload and open an empty entry.
    /// </summary>
    partial void OnSelectedDateChanged(DateTime value) => ReloadAll(null);

    partial void OnSelectedCharacterChanged(CharacterOption? value) => ReloadAll(null);

    partial void OnSelectedPlaceChanged(PlaceRow? value)
    {
        // Statuses depend only on the character and day, so a place change just reloads the entry.
        if (!_suppress) LoadEntry(null);
    }

    partial void OnSelectedSessionChanged(SessionOption? value)
    {
        // Selecting the new-run entry passes a null Id and opens an empty run.
        if (!_suppress) LoadEntry(value?.RecordId);
    }

    /// <summary>
    /// Captures the entry's date, character, place and kind at load time. A save that fires after
    /// the selection has moved on still writes to the record it came from.
    /// </summary>
    private sealed record EntryContext(DateOnly Date, Guid CharacterId, Guid PlaceId, PlaceKind Kind, Guid? RecordId);
}
