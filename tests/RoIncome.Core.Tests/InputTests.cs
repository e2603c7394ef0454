/*
 * Drives TrackerService over an in-memory store the way the input tab does. The tests cover
 * merging and numbering of records, names and prices copied into records, and day totals per
 * character. The constructor builds one account with one character and two priced items. Every
 * test starts from that state because xUnit creates a new instance for each test.
 */
using RoIncome.Core.Models;
using RoIncome.Core.Services;

namespace RoIncome.Core.Tests;

/// <summary>TrackerService as the input tab calls it.</summary>
public sealed class InputTests
{
    private static readonly DateOnly Day = new(2026, 12, 1);
    private readonly TrackerService _svc = new(new MemoryStore());
    private readonly Guid _character;
    private readonly Item _jellopy, _card;

    public InputTests()
    {
        _character = _svc.AddCharacter(_svc.AddAccount("本垢").Id, "騎士")!.Id;
        _jellopy = _svc.AddItem("ゼロピー", 3, 10);
        _card = _svc.AddItem("カード", 20, 5000);
    }

    [Fact]
    public void MemorialPlaceKeepsOneRecordADayAndFieldPlaceNumbersItsRuns()
    {
        var md = _svc.AddPlace("MD", PlaceKind.Memorial).Id;
        // The second save for the same character, Memorial place and day is expected to return the
        // same record object, so quantity 7 replaces 1 instead of adding a second record.
        var first = _svc.SaveRecord(null, Day, _character, md, [new(_jellopy.Id, 1, 3, 10)], null);
        var second = _svc.SaveRecord(null, Day, _character, md, [new(_jellopy.Id, 7, 3, 10)], null);

        Assert.Same(first, second);
        Assert.Equal(7, Assert.Single(_svc.SessionsOf(Day, _character, md)).Lines[0].Quantity);

        var field = _svc.AddPlace("平地", PlaceKind.Field).Id;
        // Three saves at a Field place get sequences 1, 2 and 3. After run 2 is deleted, the
        // remaining runs keep their ids and are renumbered 1 and 2.
        var runs = Enumerable.Range(1, 3)
            .Select(_ => _svc.SaveRecord(null, Day, _character, field, [new(_jellopy.Id, 1, 3, 10)], null)).ToList();
        Assert.Equal([1, 2, 3], runs.Select(r => r.Sequence));

        _svc.DeleteRecord(runs[1].Id);

        Assert.Equal([(runs[0].Id, 1), (runs[2].Id, 2)], _svc.SessionsOf(Day, _character, field).Select(r => (r.Id, r.Sequence)));
    }

    [Fact]
    public void SaveRecordKeepsEnteredValuesAndNamesAfterTheMasterLosesThem()
    {
        var place = _svc.AddPlace("平地", PlaceKind.Field);
        // The line with quantity 0 is expected to be dropped, leaving only the card line, and a
        // duration of 0 is expected to be stored as null.
        var record = _svc.SaveRecord(null, Day, _character, place.Id,
            [new(_jellopy.Id, 0, 3, 10), new(_card.Id, 2, 25, 4800)], 0);

        // Removing the item and the place from the master must leave the names, kind and prices
        // already copied into the record unchanged.
        _svc.RemoveItem(_card.Id);
        _svc.RemovePlace(place.Id);

        var line = Assert.Single(_svc.FindRecord(record.Id)!.Lines);
        Assert.Equal(("カード", 2, 25L, 4800L), (line.ItemName, line.Quantity, line.NpcPrice, line.VendPrice));
        Assert.Equal(("平地", PlaceKind.Field), (record.PlaceName, record.PlaceKind));
        Assert.Null(record.DurationSeconds);
    }

    [Fact]
    public void SaveRecordSavesAgainARecordThatHoldsAnItemTwice()
    {
        var place = _svc.AddPlace("平地", PlaceKind.Field).Id;
        var record = _svc.SaveRecord(null, Day, _character, place,
            [new(_card.Id, 1, 20, 5000), new(_card.Id, 2, 20, 5000)], null);

        _svc.RemoveItem(_card.Id);
        // Saving again after the item is gone rebuilds both lines for the same item. Each line
        // keeps its own quantity and the previously copied name instead of being merged or losing
        // its name.
        _svc.SaveRecord(record.Id, Day, _character, place,
            record.Lines.Select(l => new LineInput(l.ItemId, l.Quantity, l.NpcPrice, l.VendPrice)), null);

        Assert.Equal([("カード", 1), ("カード", 2)], record.Lines.Select(l => (l.ItemName, l.Quantity)));
    }

    [Fact]
    public void DayTotalOfACharacterCountsOnlySoldLinesAtTheChosenPrice()
    {
        var md = _svc.AddPlace("MD", PlaceKind.Memorial).Id;
        var field = _svc.AddPlace("平地", PlaceKind.Field).Id;
        var other = _svc.AddCharacter(_svc.Data.Accounts[0].Id, "商人")!.Id;
        // Worked totals: the unsold card line, the other character's run and the next day's run
        // are all left out. That gives NPC 10×3+2×20 = 70 and vending 10×10+2×5000 = 10100.
        _svc.SaveRecord(null, Day, _character, md, [new(_jellopy.Id, 10, 3, 10), new(_card.Id, 1, 20, 5000, IsSold: false)], 60);
        _svc.SaveRecord(null, Day, _character, field, [new(_card.Id, 2, 20, 5000)], null);
        _svc.SaveRecord(null, Day, other, field, [new(_card.Id, 9, 20, 5000)], null);
        _svc.SaveRecord(null, Day.AddDays(1), _character, field, [new(_card.Id, 9, 20, 5000)], null);

        var records = _svc.RecordsOf(Day, _character).ToList();

        Assert.Equal(10 * 3 + 2 * 20, records.Sum(r => r.TotalFor(SaleMode.Npc)));
        Assert.Equal(10 * 10 + 2 * 5000, records.Sum(r => r.TotalFor(SaleMode.Vend)));
    }
}
