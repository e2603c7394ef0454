/*
 * Simple row types for the character-switch, session-delete and place lists. A place row copies a
 * place's fixed fields once and adds two observable fields that the view can change or refill
 * later.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RoIncome.Core.Models;

namespace RoIncome.App.ViewModels;

/// <summary>キャラ切替メニューの1行（Id=New で「新しいキャラを始める」）。</summary>
public sealed record CharacterOption(Guid Id, string Display);

/// <summary>セッション削除メニューの1行（RecordId=null で「すべてのセッション」）。</summary>
public sealed record SessionOption(Guid? RecordId, string Label);

/// <summary>MD/狩場の見回り一覧の1行。</summary>
public sealed partial class PlaceRow : ObservableObject
{
    public PlaceRow(Place place)
    {
        Id = place.Id;
        Name = place.Name;
        Kind = place.Kind;
    }

    public Guid Id { get; }
    public string Name { get; }
    public PlaceKind Kind { get; }
    /// <summary>
    /// Any kind other than Memorial is shown with the hunting-ground label.
    /// </summary>
    public string KindLabel => Kind == PlaceKind.Memorial ? "MD" : "狩場";

    [ObservableProperty] private bool _isDone;
    [ObservableProperty] private string _status = "";
}
