/*
 * Stores AppData as several JSON files in one folder: settings, items with categories, accounts,
 * places, and one file per calendar month of run records under the records folder. Load treats a
 * missing settings file as no folder store yet and falls back to the legacy single file. Read and
 * Write share _written, which holds the last text read or written for each path. Save serializes
 * every document again but rewrites only files whose text differs from that cache.
 */
using System.IO;
using System.Text.Json;
using RoIncome.Core.Models;

namespace RoIncome.Core.Storage;

public sealed class FolderDataStore : IDataStore
{
    public const string ItemFile = "itemdata.json";
    public const string AccountFile = "account_charadata.json";
    public const string PlaceFile = "mddata.json";
    public const string SettingsFile = "settings.json";
    public const string RecordDir = "records";

    private readonly string _dir;
    private readonly string? _legacyFile;

    // path -> 直近に読込/保存した内容（内容比較用。変更ファイルだけ書き出す）
    private readonly Dictionary<string, string> _written = new(StringComparer.OrdinalIgnoreCase);

    public FolderDataStore(string dataDir, string? legacyFile = null)
    {
        _dir = dataDir;
        _legacyFile = legacyFile;
    }

    public string DataDirectory => _dir;

    public AppData Load()
    {
        var settingsPath = Path.Combine(_dir, SettingsFile);
        if (!File.Exists(settingsPath))
        {
            // フォルダ構成が無ければ、旧単一 JSON から移行
            if (_legacyFile != null && File.Exists(_legacyFile))
            {
                var legacy = new JsonDataStore(_legacyFile).Load();
                // Only legacy data at Version 3 or later is copied into the folder. Older data is
                // returned without writing, so it is read from the legacy file on every Load until
                // the data is saved.
                if (legacy.Version >= 3) Save(legacy);   // フォルダ群へ初回保存（旧 JSON は残す）
                return legacy;
            }
            return new AppData();
        }

        var settings = Read<SettingsDoc>(settingsPath) ?? new SettingsDoc();
        var items    = Read<ItemDoc>(Path.Combine(_dir, ItemFile)) ?? new ItemDoc();
        var accts    = Read<AccountDoc>(Path.Combine(_dir, AccountFile)) ?? new AccountDoc();
        var places   = Read<PlaceDoc>(Path.Combine(_dir, PlaceFile)) ?? new PlaceDoc();

        var records = new List<RunRecord>();
        var recDir = Path.Combine(_dir, RecordDir);
        if (Directory.Exists(recDir))
        {
            // Month files are named yyyy-MM, so ordinal name order is also month order, and
            // records come back in chronological month order.
            foreach (var f in Directory.GetFiles(recDir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                records.AddRange(Read<RecordDoc>(f)?.Records ?? new List<RunRecord>());
        }

        return new AppData
        {
            Version = settings.Version,
            Settings = settings.Settings,
            Categories = items.Categories,
            Items = items.Items,
            Accounts = accts.Accounts,
            Places = places.Places,
            Records = records,
        };
    }

    /// <summary>
    /// Returns null for a missing file, or for a file holding the JSON literal null, so Load can
    /// substitute an empty document. The raw text is cached before parsing, so an unchanged
    /// document later serializes to the same text and Write skips it.
    /// </summary>
    private T? Read<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        var txt = File.ReadAllText(path);
        _written[path] = txt;
        return JsonSerializer.Deserialize<T>(txt, JsonDataStore.Options);
    }

    /// <summary>
    /// Settings is written last. Load uses settings.json to decide whether the folder store exists,
    /// so a first Save that fails partway leaves Load still reading the legacy file.
    /// </summary>
    public void Save(AppData data)
    {
        Directory.CreateDirectory(_dir);

        // 共通ファイル
        Write(Path.Combine(_dir, ItemFile), new ItemDoc { Categories = data.Categories, Items = data.Items });
        Write(Path.Combine(_dir, AccountFile), new AccountDoc { Accounts = data.Accounts });
        Write(Path.Combine(_dir, PlaceFile), new PlaceDoc { Places = data.Places });

        // 収益ファイル（月別）
        var recDir = Path.Combine(_dir, RecordDir);
        Directory.CreateDirectory(recDir);
        // Grouping uses the invariant culture so keys are always yyyy-MM digits. Sorting by Date,
        // then Sequence, keeps a month's text stable, so an unchanged month is not rewritten.
        var groups = data.Records.GroupBy(r => r.Date.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture))
            .ToDictionary(g => g.Key, g => g.OrderBy(r => r.Date).ThenBy(r => r.Sequence).ToList());
        foreach (var (key, list) in groups)
            Write(Path.Combine(recDir, key + ".json"), new RecordDoc { Records = list });

        // 空になった月のファイルは削除
        foreach (var f in Directory.GetFiles(recDir, "*.json"))
        {
            var name = Path.GetFileNameWithoutExtension(f);
            if (!groups.ContainsKey(name))
            {
                File.Delete(f);
                _written.Remove(f);
            }
        }

        // 設定
        Write(Path.Combine(_dir, SettingsFile), new SettingsDoc { Version = data.Version, Settings = data.Settings });
    }

    private void Write<T>(string path, T doc)
    {
        // Uses the same Options as Read, so identical data produces identical text and the
        // comparison can match.
        var txt = JsonSerializer.Serialize(doc, JsonDataStore.Options);
        // 変更ファイルだけ書き出す（不変なら何もしない）
        if (_written.TryGetValue(path, out var prev) && prev == txt && File.Exists(path)) return;
        // Writing to a .tmp sibling and then moving it over the target means a failed write never
        // leaves the target half-written.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, txt);
        File.Move(tmp, path, true);
        _written[path] = txt;
    }

    /// <summary>指定フォルダに書き込めるか</summary>
    public static bool CanWrite(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var probe = Path.Combine(dir, ".write_test");
            // Writes and deletes an empty probe file. Only access and IO errors become false; any
            // other exception propagates.
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    private sealed class SettingsDoc
    {
        /// <summary>
        /// Version defaults to 1 when the settings file omits it.
        /// </summary>
        public int Version { get; set; } = 1;
        public AppSettings Settings { get; set; } = new();
    }

    private sealed class ItemDoc
    {
        public List<Category> Categories { get; set; } = new();
        public List<Item> Items { get; set; } = new();
    }

    private sealed class AccountDoc { public List<Account> Accounts { get; set; } = new(); }
    private sealed class PlaceDoc { public List<Place> Places { get; set; } = new(); }

    private sealed class RecordDoc { public List<RunRecord> Records { get; set; } = new(); }
}
