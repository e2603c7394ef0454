/*
 * The whole saved state: settings and master lists, plus every run record. Version tells
 * TrackerService.Migrate which older schema a loaded file follows; LegacyMemorials is read only
 * from that older single-file schema.
 */
using System.Text.Json.Serialization;

namespace RoIncome.Core.Models;

/// <summary>保存データ一式。</summary>
public sealed class AppData
{
    /// <summary>スキーマ版。書かれていないファイルは最古の版とみなす。</summary>
    public int Version { get; set; } = 1;
    public AppSettings Settings { get; set; } = new();
    public List<Category> Categories { get; set; } = new();
    public List<Item> Items { get; set; } = new();
    public List<Account> Accounts { get; set; } = new();
    public List<Place> Places { get; set; } = new();
    public List<RunRecord> Records { get; set; } = new();

    /// <summary>旧版のメモリアル一覧。移行で場所の一覧へ移す。</summary>
    [JsonPropertyName("Memorials")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<Place>? LegacyMemorials { get; set; }
}

/// <summary>画面をまたぐ設定。</summary>
public sealed class AppSettings
{
    public SaleMode SaleMode { get; set; }
}

/// <summary>売り方：NPC売りか露店売りか。</summary>
public enum SaleMode { Npc, Vend }
