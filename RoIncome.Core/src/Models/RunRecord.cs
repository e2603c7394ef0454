/*
 * One run at a place by one character on one day, with the loot lines. Place and item names and
 * the prices are copied in at save time, so the record still reads after the master changes.
 */
using System.Text.Json.Serialization;

namespace RoIncome.Core.Models;

/// <summary>1回分の記録。</summary>
public sealed class RunRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateOnly Date { get; set; }
    public Guid CharacterId { get; set; }
    public Guid PlaceId { get; set; }
    public string PlaceName { get; set; } = "";
    public PlaceKind PlaceKind { get; set; }
    /// <summary>その日その場所での何回目か（1から）。</summary>
    public int Sequence { get; set; }
    public int? DurationSeconds { get; set; }
    public List<RecordLine> Lines { get; set; } = new();

    /// <summary>旧版のメモリアル。移行で場所へ付け替える。</summary>
    [JsonPropertyName("MemorialId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? LegacyMemorialId { get; set; }
    [JsonPropertyName("MemorialName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyMemorialName { get; set; }

    /// <summary>売却した行だけの合計。</summary>
    public long TotalFor(SaleMode mode) => Lines.Where(l => l.IsSold).Sum(l => l.Quantity * l.PriceFor(mode));
}

/// <summary>記録の1行。</summary>
public sealed class RecordLine
{
    public Guid ItemId { get; set; }
    public string ItemName { get; set; } = "";
    public int Quantity { get; set; }
    public long NpcPrice { get; set; }
    public long VendPrice { get; set; }
    public bool IsSold { get; set; } = true;

    [JsonPropertyName("UnitPrice")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? LegacyUnitPrice { get; set; }

    public long PriceFor(SaleMode mode) => mode == SaleMode.Npc ? NpcPrice : VendPrice;
}
