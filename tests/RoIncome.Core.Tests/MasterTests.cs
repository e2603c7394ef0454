/*
 * Exercises TrackerService as the master tab uses it: items, categories, places, accounts and
 * characters. The tests check that removals and kind changes keep records and places consistent.
 * MemoryStore counts saves, which lets a test confirm that a no-op change writes nothing.
 */
using RoIncome.Core.Models;
using RoIncome.Core.Services;

namespace RoIncome.Core.Tests;

/// <summary>TrackerService as the master tab calls it.</summary>
public sealed class MasterTests
{
    private static readonly DateOnly Day = new(2026, 12, 1);
    private readonly MemoryStore _store = new();
    private readonly TrackerService _svc;

    public MasterTests() => _svc = new TrackerService(_store);

    [Fact]
    public void AddItemTakesTheNpcPriceForAZeroVendingPriceAndRemoveItemLeavesEveryPlace()
    {
        // The name is expected to be trimmed, and a vending price of 0 is expected to fall back to
        // the NPC price, giving 500 for both.
        var item = _svc.AddItem(" ゼロピー ", 500, 0);
        var other = _svc.AddItem("カード", 20, 5000);
        var places = new[] { _svc.AddPlace("MD", PlaceKind.Memorial), _svc.AddPlace("平地", PlaceKind.Field) };
        foreach (var p in places) _svc.SetPlaceItems(p.Id, [item.Id, other.Id]);

        Assert.Equal(("ゼロピー", 500L, 500L), (item.Name, item.NpcPrice, item.VendPrice));

        // Removing the item is expected to also strip its id from the item list of every place
        // that contained it.
        _svc.RemoveItem(item.Id);

        Assert.Equal([other.Id], _svc.Data.Items.Select(i => i.Id));
        Assert.All(places, p => Assert.Equal([other.Id], p.ItemIds));
    }

    [Fact]
    public void RemovedCategoryLeavesItsItemsUncategorisedAndLast()
    {
        var weapons = _svc.AddCategory("武器");
        var gems = _svc.AddCategory("宝石");
        var sword = _svc.AddItem("剣", 100, 0, weapons.Id);

        // After removal the item has no category, so CategoryOrder(null) is expected to return
        // int.MaxValue and sort it last. The remaining category moves to index 0.
        _svc.RemoveCategory(weapons.Id);

        Assert.Null(sword.CategoryId);
        Assert.Equal([gems.Id], _svc.Data.Categories.Select(c => c.Id));
        Assert.Equal(int.MaxValue, _svc.CategoryOrder(sword.CategoryId));
        Assert.Equal(0, _svc.CategoryOrder(gems.Id));
    }

    [Fact]
    public void MoveCategorySwapsNeighboursButNotPastEitherEnd()
    {
        Guid a = _svc.AddCategory("A").Id, b = _svc.AddCategory("B").Id;

        _svc.MoveCategory(b, -1);
        Assert.Equal([b, a], _svc.Data.Categories.Select(c => c.Id));

        // Moving the first entry up or the last entry down must change nothing and must not call
        // Save, so the save count stays the same.
        var saves = _store.Saves;
        _svc.MoveCategory(b, -1);
        _svc.MoveCategory(a, 1);
        Assert.Equal([b, a], _svc.Data.Categories.Select(c => c.Id));
        Assert.Equal(saves, _store.Saves);
    }

    [Fact]
    public void PlaceBecomesMemorialOnlyWithoutTwoRunsADayAndItsRecordsFollow()
    {
        var character = _svc.AddCharacter(_svc.AddAccount("本垢").Id, "騎士")!.Id;
        var place = _svc.AddPlace("平地", PlaceKind.Field);
        var first = _svc.SaveRecord(null, Day, character, place.Id, [], null);
        var second = _svc.SaveRecord(null, Day, character, place.Id, [], null);

        // The switch to Memorial is refused while two runs share a character, place and day,
        // because a Memorial place keeps one record per day. After one run is deleted, the switch
        // succeeds and the existing record's copied kind is updated too.
        Assert.False(_svc.TrySetPlaceKind(place.Id, PlaceKind.Memorial));
        Assert.Equal(PlaceKind.Field, place.Kind);

        _svc.DeleteRecord(second.Id);

        Assert.True(_svc.TrySetPlaceKind(place.Id, PlaceKind.Memorial));
        Assert.Equal((PlaceKind.Memorial, PlaceKind.Memorial), (place.Kind, first.PlaceKind));
    }

    [Fact]
    public void CharacterAndAccountAreKeptWhileARecordPointsAtTheCharacter()
    {
        var account = _svc.AddAccount("本垢").Id;
        var played = _svc.AddCharacter(account, "騎士")!.Id;
        var idle = _svc.AddCharacter(account, "商人")!.Id;
        var record = _svc.SaveRecord(null, Day, played, _svc.AddPlace("MD", PlaceKind.Memorial).Id, [], null);

        // A character referenced by a record cannot be removed, and neither can its account. Once
        // the record is deleted, removing the account succeeds.
        Assert.False(_svc.TryRemoveCharacter(played));
        Assert.True(_svc.TryRemoveCharacter(idle));
        Assert.False(_svc.TryRemoveAccount(account));
        Assert.Equal([played], _svc.Data.Accounts.Single().Characters.Select(c => c.Id));

        _svc.DeleteRecord(record.Id);

        Assert.True(_svc.TryRemoveAccount(account));
        Assert.Empty(_svc.Data.Accounts);
    }
}
