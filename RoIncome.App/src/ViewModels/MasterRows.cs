/*
 * Defines bindable list rows and simple records. ItemRow copies an item's fields and writes each
 * accepted edit straight back through the shared TrackerService, while ItemCheck reports every
 * toggle to a callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RoIncome.Core.Models;
using RoIncome.Core.Services;

namespace RoIncome.App.ViewModels;

/// <summary>一覧表示用のアイテム行（単価は編集可能）。</summary>
public sealed partial class ItemRow(Item item, TrackerService svc) : ObservableObject
{
    private readonly TrackerService _svc = svc;

    public Guid Id { get; } = item.Id;

    /// <summary>
    /// Guid.Empty stands for uncategorised: a null item category becomes Empty here, and the change
    /// handler turns Empty back into null when storing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CategoryName))]
    private Guid _categoryId = item.CategoryId ?? Guid.Empty;

    public string CategoryName => _svc.FindCategory(CategoryId)?.Name ?? "(未分類)";

    partial void OnCategoryIdChanged(Guid value)
    {
        _svc.SetItemCategory(Id, value == Guid.Empty ? null : value);
    }

    /// <summary>
    /// Field initializers bypass the change handlers, so building a row stores nothing.
    /// </summary>
    [ObservableProperty] private string _name = item.Name;
    [ObservableProperty] private long _npcPrice = item.NpcPrice;
    [ObservableProperty] private long _vendPrice = item.VendPrice;

    /// <summary>基本的に売るアイテムか。</summary>
    [ObservableProperty] private bool _sellByDefault = item.SellByDefault;

    partial void OnNameChanged(string value)
    {
        // Blank or whitespace names stay in the row but are not stored.
        if (!string.IsNullOrWhiteSpace(value))
        {
            _svc.UpdateItem(Id, value, NpcPrice, VendPrice);
        }
    }

    partial void OnNpcPriceChanged(long value)
    {
        if (value < 0)
        {
            // Negative input is clamped to 0, and that reassignment re-enters this handler with 0,
            // which does the store.
            NpcPrice = 0;
            return;
        }

        // A first positive shop price also fills an empty vending price: setting 150 while
        // VendPrice is 0 makes both 150, and the vending handler stores them.
        if (VendPrice == 0 && value > 0)
        {
            VendPrice = value;
            return; // VendPrice変更で確定処理が走る
        }

        _svc.UpdateItem(Id, Name, value, VendPrice);
    }

    partial void OnVendPriceChanged(long value)
    {
        if (value < 0)
        {
            VendPrice = 0;
            return;
        }

        _svc.UpdateItem(Id, Name, NpcPrice, value);
    }

    partial void OnSellByDefaultChanged(bool value)
    {
        _svc.SetSellByDefault(Id, value);
    }
}

/// <summary>チェックボックス付きのアイテム行。</summary>
public sealed partial class ItemCheck(Guid itemId, string name, string categoryName, bool isIncluded, Action onChanged) : ObservableObject
{
    public Guid ItemId { get; } = itemId;
    public string Name { get; } = name;
    public string CategoryName { get; } = categoryName;
    private readonly Action _onChanged = onChanged;

    [ObservableProperty] private bool _isIncluded = isIncluded;

    /// <summary>
    /// Fires the callback with no arguments on every change of IsIncluded.
    /// </summary>
    partial void OnIsIncludedChanged(bool value) => _onChanged();
}

public sealed record NamedEntry(Guid Id, string Name);

/// <summary>
/// Display tags Memorial places with MD and every other kind with 狩場.
/// </summary>
public sealed record PlaceEntry(Guid Id, string Name, PlaceKind Kind)
{
    /// <summary>種別付きの表示名。</summary>
    public string Display => $"[{(Kind == PlaceKind.Memorial ? "MD" : "狩場")}] {Name}";
}

public sealed record PlaceKindOption(PlaceKind Kind, string Label);
