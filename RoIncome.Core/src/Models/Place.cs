/*
 * Hunting places. A Memorial (MD) place keeps one record per character, place and day; a Field
 * place opens a numbered run each time. Memorial comes first, so ordering by kind lists MD first.
 */
using System.Text.Json.Serialization;

namespace RoIncome.Core.Models;

public enum PlaceKind { Memorial, Field }

/// <summary>狩場。出現するアイテムの一覧と注意メモを持つ。</summary>
public sealed class Place
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public PlaceKind Kind { get; set; }
    public List<Guid> ItemIds { get; set; } = new();
    public PlaceGuide? Guide { get; set; }
}

/// <summary>狩場の属性・耐性メモ。</summary>
public sealed class PlaceGuide
{
    public string ArmorElement { get; set; } = "";
    public string GarmentResist { get; set; } = "";
    public string WeaponElement { get; set; } = "";
    public string Notes { get; set; } = "";

    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(ArmorElement) && string.IsNullOrWhiteSpace(GarmentResist)
        && string.IsNullOrWhiteSpace(WeaponElement) && string.IsNullOrWhiteSpace(Notes);
}
