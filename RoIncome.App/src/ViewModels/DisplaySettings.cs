/*
 * Keeps the chosen sale method, starting from the service's saved setting and handing every change
 * back to it. The two flags and the label are derived from that mode.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RoIncome.Core.Models;
using RoIncome.Core.Services;

namespace RoIncome.App.ViewModels;

public sealed partial class DisplaySettings(TrackerService svc) : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNpc))]
    [NotifyPropertyChangedFor(nameof(IsVend))]
    [NotifyPropertyChangedFor(nameof(SaleLabel))]
    private SaleMode _saleMode = svc.Data.Settings.SaleMode;

    partial void OnSaleModeChanged(SaleMode value) => svc.SetSaleMode(value);

    /// <summary>
    /// Writing false does nothing, so only the checked option can change the mode.
    /// </summary>
    public bool IsNpc { get => SaleMode == SaleMode.Npc; set { if (value) SaleMode = SaleMode.Npc; } }
    public bool IsVend { get => SaleMode == SaleMode.Vend; set { if (value) SaleMode = SaleMode.Vend; } }

    public string SaleLabel => SummaryText.SaleLabel(SaleMode);
}
