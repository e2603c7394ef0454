/*
 * Item master: each item has a shop (NPC) price and a vending price and may belong to a category.
 */
using System.Text.Json.Serialization;

namespace RoIncome.Core.Models;

/// <summary>アイテムの分類。</summary>
public sealed class Category
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}

/// <summary>アイテム。</summary>
public sealed class Item
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public long NpcPrice { get; set; }
    public long VendPrice { get; set; }
    public Guid? CategoryId { get; set; }
    /// <summary>基本的に売るアイテムか。</summary>
    public bool SellByDefault { get; set; } = true;

    /// <summary>旧版の単価1本。移行で露店売り相場へ移す。</summary>
    [JsonPropertyName("UnitPrice")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? LegacyUnitPrice { get; set; }

    public long PriceFor(SaleMode mode) => mode == SaleMode.Npc ? NpcPrice : VendPrice;
}
