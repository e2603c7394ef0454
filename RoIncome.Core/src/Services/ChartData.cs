/*
 * Turns a period into one stacked bar per day: the mode picks account, character or single-total
 * series, the first seven get colour indexes 0–6 and the rest share one "other" series at 7, and
 * each day's positive amounts are summed per index.
 */
using RoIncome.Core.Models;

namespace RoIncome.Core.Services;

/// <summary>デイリー帯グラフのデータ。「どっちで積むか」はここで決まる（描画側に表示分岐を置かない）。</summary>
public static class ChartData
{
    /// <summary>凡例の色は7色用意してある。それ以上は「その他」に畳む。</summary>
    public const int MaxSeries = 7;

    public const string OtherName = "その他";

    public static BarChartData Build(PeriodSummary period, StackMode mode)
    {
        // Date lookup for the loop below; ToDictionary throws if Days holds the same date twice.
        var byDate = period.Days.ToDictionary(d => d.Date, d => d);

        // 積むもの。並び順に色番号（Index）を割り当てる
        List<(Guid Key, string Name)> order = mode switch
        {
            StackMode.Account => period.Accounts.Select(a => (a.AccountId, a.AccountName)).ToList(),
            StackMode.Character => period.Accounts.SelectMany(a => a.Characters)
                .Select(c => (c.CharacterId, c.CharacterName)).ToList(),
            _ => [(Guid.Empty, "合計")],
        };

        var seriesIndex = new Dictionary<Guid, int>();   // 積むもののId → 色番号
        var series = new List<ChartSeries>();
        var overflow = false;
        foreach (var (key, name) in order)
        {
            // Example: with nine characters, the first seven get 0–6 and the last two both map to
            // 7.
            if (series.Count < MaxSeries)
            {
                seriesIndex[key] = series.Count;
                series.Add(new ChartSeries(series.Count, name));
            }
            else
            {
                seriesIndex[key] = MaxSeries;
                overflow = true;
            }
        }
        if (overflow) series.Add(new ChartSeries(MaxSeries, OtherName));

        var days = new List<BarDay>();
        // Inclusive of To; a date missing from Days gets a zero bar with no segments.
        for (var d = period.From; d <= period.To; d = d.AddDays(1))
        {
            if (!byDate.TryGetValue(d, out var day))
            {
                days.Add(new BarDay(d, 0, []));
                continue;
            }

            // 積むものごとの額（同じ色に乗るものは足す＝「その他」はここで1本に合流する）
            var pieces = mode switch
            {
                StackMode.Account => day.Accounts.Select(a => (a.AccountId, a.Amount)),
                StackMode.Character => day.Accounts.SelectMany(a => a.Characters)
                    .Select(c => (c.CharacterId, c.Amount)),
                _ => new[] { (Guid.Empty, day.Amount) },
            };

            // Ids not in seriesIndex also fall to 7, and a missing series name falls back to
            // OtherName.
            var segments = pieces.Where(p => p.Amount > 0)
                .GroupBy(p => seriesIndex.GetValueOrDefault(p.Item1, MaxSeries))
                .OrderBy(g => g.Key)
                .Select(g => new BarSegment(g.Key,
                    series.FirstOrDefault(s => s.Index == g.Key)?.Name ?? OtherName,
                    g.Sum(p => p.Amount)))
                .ToList();
            // The bar total is day.Amount, not the segment sum, so zero or negative pieces still
            // count in it.
            days.Add(new BarDay(d, day.Amount, segments));
        }
        return new BarChartData(days, series);
    }
}
