/*
 * Holds all AppData in memory and writes it through the store after every change that takes
 * effect, raising Changed once per save. The constructor loads the data and then upgrades older
 * schema versions, so callers only see current-version data. Items, categories, places, accounts
 * and characters are plain lists edited in place. Records point at places and characters by id but
 * copy place and item names, so removing a place or item leaves history readable, while a
 * character with records is never removed. SaveRecord and DeleteRecord keep session numbers for
 * each date, character and place consecutive from 1.
 */
using RoIncome.Core.Models;
using RoIncome.Core.Storage;

namespace RoIncome.Core.Services;

/// <summary>入力用の1行。単価は入力の瞬間を焼き付ける。</summary>
/// <param name="ItemId">アイテム</param>
/// <param name="Quantity">個数</param>
/// <param name="NpcPrice">NPC売却額</param>
/// <param name="VendPrice">露店売り相場</param>
/// <param name="IsSold">売る対象にするか</param>
public readonly record struct LineInput(Guid ItemId, int Quantity, long NpcPrice, long VendPrice, bool IsSold = true);

/// <summary>データの変更と保存を一手に引き受ける。変更のたび即保存。</summary>
public sealed class TrackerService
{
    /// <summary>現行のスキーマ版。</summary>
    public const int CurrentVersion = 3;

    /// <summary>
    /// Used only by Migrate, for data older than version 2 whose category list is empty.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultCategoryNames =
        ["武器", "防具", "消耗品", "収集品", "換金アイテム", "宝石"];

    private readonly IDataStore _store;

    public TrackerService(IDataStore store)
    {
        _store = store;
        Data = store.Load();
        // Migration runs right after loading, before any caller can read Data, and saves at once
        // whenever it upgrades.
        Migrate();
    }

    public AppData Data { get; }

    /// <summary>保存のたびに発火する。</summary>
    public event EventHandler? Changed;

    /// <summary>データを保存し、変更を通知する。</summary>
    public void Save()
    {
        _store.Save(Data);
        // Handlers run only after the store write returns, so a throwing store skips the
        // notification.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>より古いデータを現行の形に直す。直した場合はすぐ保存し、二度直さないようにする。</summary>
    private void Migrate()
    {
        // Data at or above the current version is returned as is, without saving.
        if (Data.Version >= CurrentVersion) return;

        // Categories are seeded only when none exist, so a pre-2 file that already has categories
        // keeps them unchanged.
        if (Data.Version < 2 && Data.Categories.Count == 0)
            Data.Categories.AddRange(DefaultCategoryNames.Select(n => new Category { Name = n }));

        // 旧版の単価1本は露店売り相場へ移す。
        if (Data.Version < 3)
        {
            foreach (var it in Data.Items)
            {
                // An item with no legacy price keeps its current VendPrice, and the legacy field
                // is cleared either way, so a second pass finds nothing to move.
                if (it.LegacyUnitPrice is { } v) it.VendPrice = v;
                it.LegacyUnitPrice = null;
            }

            // 旧メモリアル一覧は場所の一覧へ移す。
            var memorials = Data.LegacyMemorials;
            // Legacy memorials become Memorial places only when no places exist yet; if places are
            // already present, the legacy list is dropped without merging.
            if (memorials is { Count: > 0 } && Data.Places.Count == 0)
            {
                foreach (var p in memorials) p.Kind = PlaceKind.Memorial;
                Data.Places.AddRange(memorials);
            }
            Data.LegacyMemorials = null;

            // 旧記録のメモリアルを場所へ付け替え、呼び名を残す。
            foreach (var r in Data.Records)
            {
                if (r.LegacyMemorialId is { } mid)
                {
                    // The legacy memorial id becomes the record's PlaceId, with kind Memorial and
                    // sequence 1, and a missing legacy name becomes an empty string.
                    r.PlaceId = mid;
                    r.PlaceName = r.LegacyMemorialName ?? "";
                    r.PlaceKind = PlaceKind.Memorial;
                    r.Sequence = 1;
                }
                r.LegacyMemorialId = null;
                r.LegacyMemorialName = null;

                foreach (var l in r.Lines)
                {
                    // Same rule as for items: a line without a legacy price keeps its VendPrice.
                    if (l.LegacyUnitPrice is { } s) l.VendPrice = s;
                    l.LegacyUnitPrice = null;
                }
            }
        }

        // The version is stamped and written straight through the store instead of Save, so
        // Changed is not raised during construction.
        Data.Version = CurrentVersion;
        _store.Save(Data);
    }

    public void SetSaleMode(SaleMode mode)
    {
        // Choosing the mode already set is a no-op, with no save and no event.
        if (Data.Settings.SaleMode == mode) return;
        Data.Settings.SaleMode = mode;
        Save();
    }

    public Item? FindItem(Guid id) => Data.Items.FirstOrDefault(i => i.Id == id);

    public Item AddItem(string name, long npcPrice, long vendPrice, Guid? categoryId = null)
    {
        // A zero vendor price falls back to the NPC price, e.g. AddItem("x", 500, 0) stores
        // VendPrice 500, while UpdateItem stores both prices as given.
        if (vendPrice == 0) vendPrice = npcPrice;
        var item = new Item { Name = name.Trim(), NpcPrice = npcPrice, VendPrice = vendPrice, CategoryId = categoryId };
        Data.Items.Add(item);
        Save();
        return item;
    }

    public void UpdateItem(Guid id, string name, long npcPrice, long vendPrice)
    {
        var item = FindItem(id);
        if (item is null) return;
        item.Name = name.Trim();
        item.NpcPrice = npcPrice;
        item.VendPrice = vendPrice;
        Save();
    }

    public void SetSellByDefault(Guid itemId, bool value)
    {
        var item = FindItem(itemId);
        // A missing item or an unchanged value returns without saving or raising Changed.
        if (item is null || item.SellByDefault == value) return;
        item.SellByDefault = value;
        Save();
    }

    public void SetItemCategory(Guid itemId, Guid? categoryId)
    {
        var item = FindItem(itemId);
        if (item is null) return;
        item.CategoryId = categoryId;
        Save();
    }

    /// <summary>アイテムを消し、場所の一覧からも外す。記録は呼び名を写しているので響かない。</summary>
    public void RemoveItem(Guid id)
    {
        Data.Items.RemoveAll(i => i.Id == id);
        // The id is removed from every place's item list, and record lines keep their copied
        // ItemName.
        foreach (var p in Data.Places) p.ItemIds.Remove(id);
        Save();
    }

    public Category? FindCategory(Guid? id)
        => id is null ? null : Data.Categories.FirstOrDefault(c => c.Id == id);

    /// <summary>並びの番号。消えたカテゴリと無いカテゴリは最後へ回す。</summary>
    public int CategoryOrder(Guid? id)
    {
        // Null or unknown ids sort after every listed category, e.g. with three categories, their
        // ids give 0 to 2 and anything else gives int.MaxValue.
        var i = id is null ? -1 : Data.Categories.FindIndex(c => c.Id == id);
        return i < 0 ? int.MaxValue : i;
    }

    public Category AddCategory(string name)
    {
        var c = new Category { Name = name.Trim() };
        Data.Categories.Add(c);
        Save();
        return c;
    }

    public void RenameCategory(Guid id, string name)
    {
        var c = FindCategory(id);
        if (c is null) return;
        c.Name = name.Trim();
        Save();
    }

    public void RemoveCategory(Guid id)
    {
        Data.Categories.RemoveAll(c => c.Id == id);
        // Items in the removed category become uncategorised, which CategoryOrder then places
        // last.
        foreach (var item in Data.Items.Where(i => i.CategoryId == id))
            item.CategoryId = null;
        Save();
    }

    public void MoveCategory(Guid id, int delta)
    {
        var i = Data.Categories.FindIndex(c => c.Id == id);
        var j = i + delta;
        // Swaps with the category delta positions away; index 0 with delta -1 gives j = -1, so
        // nothing changes and nothing is saved, as with an unknown id.
        if (i < 0 || j < 0 || j >= Data.Categories.Count) return;
        (Data.Categories[i], Data.Categories[j]) = (Data.Categories[j], Data.Categories[i]);
        Save();
    }

    public int CountItemsInCategory(Guid id) => Data.Items.Count(i => i.CategoryId == id);

    public Place? FindPlace(Guid id) => Data.Places.FirstOrDefault(p => p.Id == id);

    public Place AddPlace(string name, PlaceKind kind)
    {
        var p = new Place { Name = name.Trim(), Kind = kind };
        Data.Places.Add(p);
        Save();
        return p;
    }

    public void RenamePlace(Guid id, string name)
    {
        var p = FindPlace(id);
        if (p is null) return;
        p.Name = name.Trim();
        Save();
    }

    /// <summary>場所の種別を変える。1日1記録の種別へは、同じ日に複数セッションのある場所だと変えられない。</summary>
    public bool TrySetPlaceKind(Guid id, PlaceKind kind)
    {
        var place = FindPlace(id);
        if (place is null) return false;
        // Switching to Memorial is refused when any character has two or more records at this
        // place on the same date; other kinds are always accepted for an existing place.
        if (kind == PlaceKind.Memorial && Data.Records
            .Where(r => r.PlaceId == id).GroupBy(r => (r.Date, r.CharacterId)).Any(g => g.Count() > 1))
            return false;
        place.Kind = kind;
        // The kind copied into existing records is updated too, so the place and its records agree
        // afterwards.
        foreach (var r in Data.Records.Where(r => r.PlaceId == id)) r.PlaceKind = kind;
        Save();
        return true;
    }

    public void UpdatePlaceGuide(Guid id, string armorElement, string garmentResist, string weaponElement, string notes)
    {
        var place = FindPlace(id);
        if (place is null) return;
        place.Guide = new PlaceGuide
        {
            ArmorElement = armorElement.Trim(),
            GarmentResist = garmentResist.Trim(),
            WeaponElement = weaponElement.Trim(),
            Notes = notes.TrimEnd(),
        };
        Save();
    }

    public void RemovePlace(Guid id)
    {
        Data.Places.RemoveAll(p => p.Id == id);
        // 記録は呼び名と種別を残しているので消さない。
        Save();
    }

    public void SetPlaceItems(Guid placeId, IEnumerable<Guid> itemIds)
    {
        var place = FindPlace(placeId);
        if (place is null) return;
        // Repeated ids in the input are collapsed, keeping first-seen order, and the old list is
        // replaced rather than merged.
        place.ItemIds = itemIds.Distinct().ToList();
        Save();
    }

    /// <summary>記録の入力欄からアイテムを足す。場所が無いか既に有れば何も変えない。</summary>
    public void AddItemToPlace(Guid placeId, Guid itemId)
    {
        var place = FindPlace(placeId);
        // An unknown place, or an item already listed, returns without saving.
        if (place is null || place.ItemIds.Contains(itemId)) return;
        place.ItemIds.Add(itemId);
        Save();
    }

    public Account AddAccount(string name)
    {
        var a = new Account { Name = name.Trim() };
        Data.Accounts.Add(a);
        Save();
        return a;
    }

    public Character? AddCharacter(Guid accountId, string name)
    {
        var account = Data.Accounts.FirstOrDefault(a => a.Id == accountId);
        if (account is null) return null;
        var ch = new Character { Name = name.Trim() };
        account.Characters.Add(ch);
        Save();
        return ch;
    }

    public void RenameAccount(Guid id, string name)
    {
        var a = Data.Accounts.FirstOrDefault(a => a.Id == id);
        if (a is null) return;
        a.Name = name.Trim();
        Save();
    }

    public void RenameCharacter(Guid id, string name)
    {
        // Characters are searched across all accounts, so the character id alone is enough.
        var c = Data.Accounts.SelectMany(a => a.Characters).FirstOrDefault(c => c.Id == id);
        if (c is null) return;
        c.Name = name.Trim();
        Save();
    }

    public bool HasRecords(Guid characterId) => Data.Records.Any(r => r.CharacterId == characterId);

    /// <summary>記録のあるキャラは消さぬ。記録がキャラへ繋がっているため。</summary>
    public bool TryRemoveCharacter(Guid characterId)
    {
        // A refused removal leaves the data untouched and does not save.
        if (HasRecords(characterId)) return false;
        foreach (var a in Data.Accounts)
            a.Characters.RemoveAll(c => c.Id == characterId);
        Save();
        return true;
    }

    /// <summary>キャラに記録が無い時だけ消す。中にキャラがいても記録が無ければ一緒に消す。</summary>
    public bool TryRemoveAccount(Guid accountId)
    {
        var acc = Data.Accounts.FirstOrDefault(a => a.Id == accountId);
        // An unknown account counts as already removed and returns true without saving.
        if (acc is null) return true;
        // One character with records blocks the whole account; otherwise its characters are
        // removed along with it.
        if (acc.Characters.Any(c => HasRecords(c.Id))) return false;
        Data.Accounts.Remove(acc);
        Save();
        return true;
    }

    public RunRecord? FindRecord(Guid recordId) => Data.Records.FirstOrDefault(r => r.Id == recordId);

    /// <summary>その日そのキャラの記録。</summary>
    public IEnumerable<RunRecord> RecordsOf(DateOnly date, Guid characterId)
        => Data.Records.Where(r => r.Date == date && r.CharacterId == characterId);

    /// <summary>その日その場所の切り分け。番号順。</summary>
    public IReadOnlyList<RunRecord> SessionsOf(DateOnly date, Guid characterId, Guid placeId)
        => Data.Records
            .Where(r => r.Date == date && r.CharacterId == characterId && r.PlaceId == placeId)
            .OrderBy(r => r.Sequence)
            .ToList();

    /// <summary>記録を保存する。1日1記録の場所ではその日の記録へ書き戻し、それ以外は新しいセッションを切る。</summary>
    public RunRecord SaveRecord(Guid? recordId, DateOnly date, Guid characterId,
        Guid placeId, IEnumerable<LineInput> lines, int? durationSeconds)
    {
        var place = FindPlace(placeId);
        // A place id that no longer exists is treated as Memorial, so the day's first session is
        // reused, and the record's copied name and kind stay as they were.
        var kind = place?.Kind ?? PlaceKind.Memorial;
        // An explicit record id wins; when it is null or not found, Memorial falls back to the
        // day's first session and other kinds start a new one.
        var record = recordId is { } id ? FindRecord(id) : null;
        if (record is null && kind == PlaceKind.Memorial)
            record = SessionsOf(date, characterId, placeId).FirstOrDefault();
        if (record is null)
        {
            // A new session takes one more than the highest sequence for that date, character and
            // place, e.g. existing 1 and 3 give 4; with none it gets 1.
            var sessions = SessionsOf(date, characterId, placeId);
            record = new RunRecord
            {
                Date = date,
                CharacterId = characterId,
                PlaceId = placeId,
                Sequence = sessions.Count == 0 ? 1 : sessions.Max(s => s.Sequence) + 1,
            };
            Data.Records.Add(record);
        }
        if (place is not null)
        {
            record.PlaceName = place.Name;
            record.PlaceKind = place.Kind;
        }
        // Null, zero or negative durations are stored as null.
        record.DurationSeconds = durationSeconds is > 0 ? durationSeconds : null;

        // 売れた品と売れない品の呼び名を、品の抹消で失なわないよう、保存時点で写し取っておく。
        var oldNames = record.Lines.DistinctBy(l => l.ItemId).ToDictionary(l => l.ItemId, l => l.ItemName);
        // Lines with zero or negative quantity are dropped. Each name comes from the live item,
        // then from this record's earlier name, then a placeholder. Prices come from the input,
        // not from the item.
        record.Lines = lines.Where(l => l.Quantity > 0)
            .Select(l => new RecordLine
            {
                ItemId = l.ItemId,
                ItemName = FindItem(l.ItemId)?.Name ?? oldNames.GetValueOrDefault(l.ItemId) ?? "(削除済み)",
                Quantity = l.Quantity,
                NpcPrice = l.NpcPrice,
                VendPrice = l.VendPrice,
                IsSold = l.IsSold,
            })
            .ToList();
        Save();
        return record;
    }

    public void DeleteRecord(Guid recordId)
    {
        var r = FindRecord(recordId);
        if (r is null) return;
        // 残りのセッション番号を1から振り直す。
        Data.Records.Remove(r);
        // The remaining sessions for the same date, character and place are renumbered from 1,
        // e.g. 1, 2, 3 with 2 deleted become 1, 2.
        var n = 1;
        foreach (var s in SessionsOf(r.Date, r.CharacterId, r.PlaceId)) s.Sequence = n++;
        Save();
    }
}
