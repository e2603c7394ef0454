/*
 * Checks the summary tab's pipeline over a fixed set of records. SummaryBuilder turns AppData into
 * a period with per-day and whole-period account, character and place trees. ChartData stacks that
 * period into bar series. SummaryText formats it into indented text. The constructor's record set
 * is chosen so that each quantity times the vending price of 100 gives a distinct amount.
 */
using RoIncome.Core.Models;
using RoIncome.Core.Services;

namespace RoIncome.Core.Tests;

/// <summary>The Core code that the summary tab runs through.</summary>
public sealed class SummaryTests
{
    private static readonly DateOnly Day1 = new(2026, 12, 1), Day2 = new(2026, 12, 2);
    private readonly TrackerService _svc = new(new MemoryStore());
    private readonly Item _item;

    /// <summary>
    /// Account A: a1 has two field runs (100 z in 600 s, 200 z untimed) and an MD record (300 z in
    /// 1200 s) on day 1; a2 has an MD record (500 z in 1800 s) on day 2. Account B: b1 has a field
    /// run (400 z untimed) on day 1. Amounts at the vending price of 100; the NPC price is 10.
    /// </summary>
    public SummaryTests()
    {
        _item = _svc.AddItem("ゼロピー", 10, 100);
        var md = _svc.AddPlace("MD", PlaceKind.Memorial).Id;
        var field = _svc.AddPlace("平地", PlaceKind.Field).Id;
        var a = _svc.AddAccount("A").Id;
        Guid a1 = _svc.AddCharacter(a, "a1")!.Id, a2 = _svc.AddCharacter(a, "a2")!.Id;
        var b1 = _svc.AddCharacter(_svc.AddAccount("B").Id, "b1")!.Id;
        Save(Day1, a1, field, 1, 600);
        Save(Day1, a1, field, 2, null);
        Save(Day1, a1, md, 3, 1200);
        Save(Day1, b1, field, 4, null);
        Save(Day2, a2, md, 5, 1800);
    }

    /// <summary>
    /// Each record has one line whose quantity sets its amount: quantity 3 is 300 z at the vending
    /// price or 30 z at the NPC price.
    /// </summary>
    private void Save(DateOnly day, Guid character, Guid place, int quantity, int? seconds)
        => _svc.SaveRecord(null, day, character, place, [new(_item.Id, quantity, _item.NpcPrice, _item.VendPrice)], seconds);

    /// <summary>
    /// Defaults are stored prices, vending sale and merging of runs at the same place.
    /// </summary>
    private PeriodSummary Build(DateOnly from, DateOnly to, PriceBasis basis = PriceBasis.Stored, SaleMode sale = SaleMode.Vend, bool merge = true)
        => SummaryBuilder.Build(_svc.Data, from, to, new SummaryOptions(basis, sale, merge));

    /// <summary>
    /// Flattens the tree into account/character/place=amount strings, so order and labels can be
    /// compared in one assertion.
    /// </summary>
    private static IEnumerable<string> Rows(IEnumerable<AccountTotal> accounts) => accounts.SelectMany(a =>
        a.Characters.SelectMany(c => c.Places.Select(p => $"{a.AccountName}/{c.CharacterName}/{p.Label}={p.Amount}")));

    [Fact]
    public void BuildGivesDaysNewestFirstAndTheAccountCharacterPlaceTree()
    {
        // The range is passed in reverse and still yields both days, newest first.
        var period = Build(Day2, Day1, merge: false);

        Assert.Equal([(Day2, 500L), (Day1, 1000L)], period.Days.Select(d => (d.Date, d.Amount)));
        // Without merging, each field run is shown with its sequence number. The Memorial row
        // comes first, before the field runs.
        Assert.Equal(["A/a1/MD=300", "A/a1/平地 (1回目)=100", "A/a1/平地 (2回目)=200", "B/b1/平地 (1回目)=400"], Rows(period.Days[1].Accounts));
        // The period tree merges a1's two field runs into one row of 300 labelled with the count.
        // The Day1-only build shows that merging also applies to a single day.
        Assert.Equal(["A/a1/MD=300", "A/a1/平地 ×2=300", "A/a2/MD=500", "B/b1/平地=400"], Rows(period.Accounts));
        Assert.Equal(["A/a1/MD=300", "A/a1/平地 ×2=300", "B/b1/平地=400"], Rows(Build(Day1, Day1).Days[0].Accounts));

        var a1 = period.Accounts[0].Characters[0];
        // Worked hourly rate: a1 earns 600, but only the timed 100 and 300 count, over 600+1200 =
        // 1800 s, so 400×3600/1800 = 800. For the period, the timed 100+300+500 = 900 over 3600 s
        // gives 900. Account B has only untimed runs, so its hourly rate is null.
        Assert.Equal((600L, 400L, 1800, 800L), (a1.Amount, a1.TimedAmount, a1.Seconds, a1.Hourly));
        Assert.Equal((1500L, 900L, 3600, 900L), (period.Amount, period.TimedAmount, period.Seconds, period.Hourly));
        Assert.Null(period.Accounts[1].Hourly);
    }

    [Fact]
    public void CurrentPriceBasisTakesTheItemsPriceNowAndStoredTheRecordedOne()
    {
        // With prices raised to 20/200, stored amounts stay at 1500. The current basis gives 15
        // units ×200 = 3000 at vending and 15×20 = 300 at NPC.
        _svc.UpdateItem(_item.Id, _item.Name, 20, 200);

        Assert.Equal(1500, Build(Day1, Day2, PriceBasis.Stored).Amount);
        Assert.Equal(3000, Build(Day1, Day2, PriceBasis.Current).Amount);
        Assert.Equal(300, Build(Day1, Day2, PriceBasis.Current, SaleMode.Npc).Amount);
    }

    [Fact]
    public void ChartStacksByAccountCharacterOrTotalWithEmptyBarsForDaysWithoutRecords()
    {
        // The period starts a day before any record, so that day gets a zero total and no
        // segments.
        var period = Build(Day1.AddDays(-1), Day2);

        var byAccount = ChartData.Build(period, StackMode.Account);
        Assert.Equal(["A", "B"], byAccount.Series.Select(s => s.Name));
        Assert.Equal([(Day1.AddDays(-1), 0L), (Day1, 1000L), (Day2, 500L)], byAccount.Days.Select(d => (d.Date, d.Total)));
        Assert.Empty(byAccount.Days[0].Segments);
        Assert.Equal([new BarSegment(0, "A", 600), new BarSegment(1, "B", 400)], byAccount.Days[1].Segments);

        var byCharacter = ChartData.Build(period, StackMode.Character);
        Assert.Equal(["a1", "a2", "b1"], byCharacter.Series.Select(s => s.Name));
        // A segment keeps its series index, so b1 is index 2 even though a2, at index 1, has
        // nothing on day 1.
        Assert.Equal([new BarSegment(0, "a1", 600), new BarSegment(2, "b1", 400)], byCharacter.Days[1].Segments);

        var total = ChartData.Build(period, StackMode.Total);
        Assert.Equal(["合計"], total.Series.Select(s => s.Name));
        Assert.Equal([new BarSegment(0, "合計", 500)], total.Days[2].Segments);
    }

    [Fact]
    public void ChartFoldsCharactersPastTheSeventhIntoOneOtherSeries()
    {
        var account = _svc.AddAccount("C").Id;
        var place = _svc.Data.Places[0].Id;
        // Six more characters make nine series. Only MaxSeries named series are kept, seven here,
        // and c5 (500) and c6 (600) fold into the extra series on day 2.
        for (var i = 1; i <= 6; i++) Save(Day2, _svc.AddCharacter(account, $"c{i}")!.Id, place, i, null);

        var chart = ChartData.Build(Build(Day1, Day2), StackMode.Character);

        Assert.Equal(["a1", "a2", "b1", "c1", "c2", "c3", "c4", ChartData.OtherName], chart.Series.Select(s => s.Name));
        Assert.Equal(new BarSegment(ChartData.MaxSeries, ChartData.OtherName, 500 + 600), chart.Days[1].Segments[^1]);
    }

    [Fact]
    public void SummaryTextGivesTheHeadlineThenIndentedAccountsCharactersAndPlaces()
    {
        // At NPC prices, day 1 totals 100. The timed 10+30 = 40 over 1800 s gives 80 per hour. MD
        // earns 30 over 1200 s, giving 90, and the merged field row earns 30 with 10 timed over
        // 600 s, giving 60. B has no timed runs, so its line shows only the amount.
        var period = Build(Day1, Day2, sale: SaleMode.Npc);

        Assert.Equal(string.Join(Environment.NewLine,
            "■ 2026/12/01 の収支（NPC売り）合計 100 z / 30:00 / 時給 80 z",
            "【A】 60 z / 30:00 / 時給 80 z",
            "  a1: 60 z / 30:00 / 時給 80 z",
            "    - MD: 30 z / 20:00 / 時給 90 z",
            "    - 平地 ×2: 30 z / 10:00 / 時給 60 z",
            "【B】 40 z",
            "  b1: 40 z",
            "    - 平地: 40 z",
            ""), SummaryText.FormatDay(period.Days[1], SaleMode.Npc));

        // Durations appear as m:ss below an hour and h:mm:ss from an hour up, and amounts use
        // thousands separators. a2 earns 500 over 1800 s, so its hourly rate is 1,000.
        var text = SummaryText.FormatPeriod(Build(Day1, Day2), SaleMode.Vend).Split(Environment.NewLine);
        Assert.Equal("■ 2026/12/01〜2026/12/02 の収支（露店売り）合計 1,500 z / 1:00:00 / 時給 900 z", text[0]);
        Assert.Contains("  a2: 500 z / 30:00 / 時給 1,000 z", text);
    }
}
