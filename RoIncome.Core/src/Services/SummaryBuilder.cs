/*
 * Builds income summaries for every day in a date range and for the range as a whole, using run
 * records whose date falls inside it. Build filters the records, then a per-call Context looks up
 * characters, accounts, items and place order. The Context rolls records up from account to
 * character to place, summing the amount, the timed amount and the seconds at each level. Daily
 * rows follow the merge option, while the period-wide tree always merges runs per place. Records
 * whose character or account cannot be found go into placeholder groups that sort last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoIncome.Core.Models;

namespace RoIncome.Core.Services;

/// <summary>
/// 1日分の集計。
/// </summary>
public sealed record DailySummary(
    DateOnly Date,
    long Amount,
    long TimedAmount,
    int Seconds,
    IReadOnlyList<AccountTotal> Accounts)
{
    /// <summary>
    /// The rate uses TimedAmount, not Amount, so income from runs with no recorded duration never
    /// inflates the hourly figure.
    /// </summary>
    public long? Hourly => TimeMath.Hourly(TimedAmount, Seconds);
    public string DurationText => TimeMath.Format(Seconds);
}

/// <summary>期間分の集計。</summary>
public sealed record PeriodSummary(
    DateOnly From,
    DateOnly To,
    long Amount,
    long TimedAmount,
    int Seconds,
    IReadOnlyList<DailySummary> Days,
    IReadOnlyList<AccountTotal> Accounts)
{
    public long? Hourly => TimeMath.Hourly(TimedAmount, Seconds);
    public string DurationText => TimeMath.Format(Seconds);
}

/// <summary>
/// 集計を組み立てる。純粋関数のみで、保存形式に依存しない。
/// </summary>
public static class SummaryBuilder
{
    /// <summary>
    /// Key for records whose character is not found; _accountOrder has no entry for it, so that
    /// group sorts after all known accounts.
    /// </summary>
    private static readonly Guid UnknownAccountId = Guid.Empty;

    public static PeriodSummary Build(AppData data, DateOnly from, DateOnly to, SummaryOptions options)
    {
        // Both ends of the range are inclusive, so after the swap a call with from=10th and to=1st
        // covers the 1st through the 10th.
        if (from > to) (from, to) = (to, from); // 逆順に渡されても落とさない

        // Materialized once because both the daily pass and the period tree enumerate it.
        var records = data.Records.Where(r => r.Date >= from && r.Date <= to).ToList();
        var ctx = new Context(data, options);

        // Days are listed newest first.
        var daily = records
            .GroupBy(r => r.Date)
            .OrderByDescending(g => g.Key)
            .Select(g =>
            {
                var accounts = ctx.GroupByAccount(g, options.MergeSessions);
                return new DailySummary(
                    g.Key,
                    accounts.Sum(a => a.Amount),
                    accounts.Sum(a => a.TimedAmount),
                    accounts.Sum(a => a.Seconds),
                    accounts);
            })
            .ToList();

        var tree = ctx.GroupByAccount(records, merge: true);
        return new PeriodSummary(
            from, to,
            tree.Sum(a => a.Amount),
            tree.Sum(a => a.TimedAmount),
            tree.Sum(a => a.Seconds),
            daily, tree);
    }

    /// <summary>参照の解決と集計の内部状態。1回の集計呼び出し内だけで使い捨てる。</summary>
    private sealed class Context
    {
        private readonly Dictionary<Guid, Item> _items;
        private readonly SummaryOptions _options;
        /// <summary>
        /// Order is one running counter across all accounts, so characters sort by account position
        /// first and then by their position within that account.
        /// </summary>
        private readonly Dictionary<Guid, (Account Account, Character Character, int Order)> _characters = new();
        private readonly Dictionary<Guid, Account> _accounts = new();
        private readonly Dictionary<Guid, int> _accountOrder = new();
        private readonly Dictionary<Guid, int> _placeOrder = new();

        public Context(AppData data, SummaryOptions options)
        {
            _options = options;
            // ToDictionary throws if two items share an Id.
            _items = data.Items.ToDictionary(i => i.Id);

            // A place's index in data.Places is its sort rank; places not listed here get
            // int.MaxValue later and sort after all listed places.
            for (var i = 0; i < data.Places.Count; i++)
                _placeOrder[data.Places[i].Id] = i;

            var characterOrder = 0;
            for (var i = 0; i < data.Accounts.Count; i++)
            {
                var account = data.Accounts[i];
                _accounts[account.Id] = account;
                _accountOrder[account.Id] = i;
                foreach (var c in account.Characters)
                    _characters[c.Id] = (account, c, characterOrder++);
            }
        }

        /// <summary>売却した行の金額を足す。現在単価モードでは品目の今の単価で、それ以外は記録時の単価で数える。</summary>
        public long AmountOf(RunRecord r) => r.Lines
            .Where(l => l.IsSold)
            .Sum(l =>
            {
                // Even in Current mode, a line whose item is missing falls back to the price
                // recorded on the line. For example, 3 units at 100 add 300.
                var price = _options.Basis == PriceBasis.Current && _items.TryGetValue(l.ItemId, out var item)
                    ? item.PriceFor(_options.Sale)
                    : l.PriceFor(_options.Sale);
                return l.Quantity * price;
            });

        /// <summary>
        /// 記録の並びの金額と所要時間を足す。<br/>
        /// 所要時間を持つ記録の金額だけを時間付きの金額に数える。
        /// </summary>
        private (long Amount, long TimedAmount, int Seconds) Stats(IEnumerable<RunRecord> records)
        {
            long amount = 0, timedAmount = 0;
            var seconds = 0;

            foreach (var r in records)
            {
                var a = AmountOf(r);
                amount += a;

                // Null, zero and negative durations leave the run out of the timed totals, but its
                // income still counts. For example, run A earns 1000 over 600 s and run B earns
                // 500 with no duration, giving an amount of 1500, a timed amount of 1000 and 600
                // seconds.
                if (r.DurationSeconds is { } s && s > 0)
                {
                    timedAmount += a;
                    seconds += s;
                }
            }

            return (amount, timedAmount, seconds);
        }

        /// <summary>アカウント→キャラ→場所の順にまとめる。</summary>
        public IReadOnlyList<AccountTotal> GroupByAccount(IEnumerable<RunRecord> records, bool merge)
        {
            // An account is found through the record's character; records with an unknown
            // character all collapse into the UnknownAccountId group.
            return records
                .GroupBy(r => _characters.TryGetValue(r.CharacterId, out var hit) ? hit.Account.Id : UnknownAccountId)
                .OrderBy(g => _accountOrder.GetValueOrDefault(g.Key, int.MaxValue))
                .Select(g =>
                {
                    var name = _accounts.TryGetValue(g.Key, out var account) ? account.Name : "(不明なアカウント)";
                    var list = GroupByCharacter(g, merge);
                    return new AccountTotal(
                        g.Key, name,
                        list.Sum(c => c.Amount),
                        list.Sum(c => c.TimedAmount),
                        list.Sum(c => c.Seconds),
                        list);
                })
                .ToList();
        }

        private IReadOnlyList<CharacterTotal> GroupByCharacter(IEnumerable<RunRecord> records, bool merge)
        {
            return records
                .GroupBy(r => r.CharacterId)
                .OrderBy(g => _characters.TryGetValue(g.Key, out var hit) ? hit.Order : int.MaxValue)
                .Select(g =>
                {
                    var name = _characters.TryGetValue(g.Key, out var hit) ? hit.Character.Name : "(不明なキャラ)";
                    var list = GroupByPlace(g, merge);
                    return new CharacterTotal(
                        g.Key, name,
                        list.Sum(p => p.Amount),
                        list.Sum(p => p.TimedAmount),
                        list.Sum(p => p.Seconds),
                        list);
                })
                .ToList();
        }

        private IReadOnlyList<PlaceTotal> GroupByPlace(IEnumerable<RunRecord> records, bool merge)
        {
            // (場所順, 場所名, 日付, 記録順) で並べる。
            var ordered = records
                .OrderBy(r => _placeOrder.GetValueOrDefault(r.PlaceId, int.MaxValue))
                .ThenBy(r => r.PlaceName)
                .ThenBy(r => r.Date)
                .ThenBy(r => r.Sequence);

            if (!merge)
            {
                return ordered
                    .Select(r =>
                    {
                        var (amount, timedAmount, seconds) = Stats(new[] { r });
                        // Unmerged, every run is its own row with a run count of 1. Field runs get
                        // their sequence number in the name so repeated visits can be told apart.
                        var name = r.PlaceKind == PlaceKind.Field ? $"{r.PlaceName} ({r.Sequence}回目)" : r.PlaceName;
                        return new PlaceTotal(
                            name, r.PlaceKind, 1, amount, timedAmount, seconds);
                    })
                    .ToList();
            }

            return ordered
                .GroupBy(r => r.PlaceId)
                .Select(g =>
                {
                    var first = g.First();
                    var runs = g.Count();
                    var (amount, timedAmount, seconds) = Stats(g);
                    // For example, three merged runs at one place show as "Name ×3".
                    var name = runs > 1 ? $"{first.PlaceName} ×{runs}" : first.PlaceName;
                    return new PlaceTotal(name, first.PlaceKind, runs, amount, timedAmount, seconds);
                })
                .ToList();
        }
    }
}
