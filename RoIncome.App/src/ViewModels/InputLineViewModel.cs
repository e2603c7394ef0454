/*
 * One editable loot line holds a quantity, a shop price, a vending price and a sold flag. Its
 * subtotal is priced by whichever sale method the owner's callback returns at that moment. Each
 * edit clamps negative values to zero and then calls the owner's change callback. Toggling sold
 * first reports the item id and the new flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RoIncome.Core.Models;

namespace RoIncome.App.ViewModels;

public sealed partial class InputLineViewModel(
    Guid itemId, string itemName, string categoryName, int quantity,
    long npcPrice, long vendPrice, bool isSold,
    Func<SaleMode> saleMode, Action onChanged,
    Action<Guid, bool> onSellChanged) : ObservableObject
{
    private readonly Action _onChanged = onChanged;
    private readonly Func<SaleMode> _saleMode = saleMode;
    private readonly Action<Guid, bool> _onSellChanged = onSellChanged;

    public Guid ItemId { get; } = itemId;
    public string ItemName { get; } = itemName;
    public string CategoryName { get; } = categoryName;
    /// <summary>カテゴリ表示順</summary>
    public int CategoryOrder { get; init; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtotal))]
    private int _quantity = quantity;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtotal))]
    private long _npcPrice = npcPrice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtotal))]
    private long _vendPrice = vendPrice;

    // 「売れた」印。false の行は小計に数えない。
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtotal))]
    private bool _isSold = isSold;

    /// <summary>
    /// The mode is fetched on every read, so after a mode switch the owner must call
    /// NotifySaleModeChanged for bindings to refresh.
    /// </summary>
    public long Subtotal => SubtotalFor(_saleMode());

    /// <summary>任意の販売方法での小計</summary>
    public long SubtotalFor(SaleMode mode) => IsSold ? Quantity * (mode == SaleMode.Npc ? NpcPrice : VendPrice) : 0;

    public void NotifySaleModeChanged() => OnPropertyChanged(nameof(Subtotal));

    partial void OnQuantityChanged(int value)
    {
        // 0 もそのまま残す
        if (value < 0) { Quantity = 0; return; }
        _onChanged();
    }

    partial void OnNpcPriceChanged(long value)
    {
        if (value < 0) { NpcPrice = 0; return; }
        _onChanged();
    }

    partial void OnVendPriceChanged(long value)
    {
        if (value < 0) { VendPrice = 0; return; }
        _onChanged();
    }

    partial void OnIsSoldChanged(bool value)
    {
        _onSellChanged(ItemId, value);
        _onChanged();
    }
}
