/*
 * Reads and writes the whole AppData as a single JSON file. A missing file, or JSON null, yields a
 * new AppData. Save creates the parent folder, writes a .tmp sibling and moves it over the target.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using RoIncome.Core.Models;

namespace RoIncome.Core.Storage;

public sealed class JsonDataStore : IDataStore
{
    private readonly string _filePath;

    public JsonDataStore(string filePath)
    {
        _filePath = filePath;
    }

    public string FilePath => _filePath;

    public AppData Load()
    {
        if (!File.Exists(_filePath))
            return new AppData();

        var json = File.ReadAllText(_filePath);
        return JsonSerializer.Deserialize<AppData>(json, Options) ?? new AppData();
    }

    public void Save(AppData data)
    {
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        var tmp = _filePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(data, Options));
        File.Move(tmp, _filePath, true);
    }

    /// <summary>
    /// Shared with FolderDataStore so both stores produce the same text. Output is indented and
    /// enums are written as names.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // 日本語の品名等を \uXXXX にせず、そのまま保存する
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        Converters = { new JsonStringEnumConverter() },
    };
}
