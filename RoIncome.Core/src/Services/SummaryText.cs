/*
 * Turns a day or period summary into pasteable text: one headline with the date or date range, the
 * sale-mode label and the total, then an indented tree of accounts, their characters and their
 * places. Both public formatters build the same headline shape and hand the tree to
 * AppendAccounts. TimeSuffix is applied at every level, so any row can carry time and an hourly
 * rate.
 */
using System.Text;
using RoIncome.Core.Models;

namespace RoIncome.Core.Services;

/// <summary>選択範囲の集計を、掲示板などに貼れる定型文にする。</summary>
public static class SummaryText
{
    /// <summary>1日の定型文。</summary>
    public static string FormatDay(DailySummary day, SaleMode sale)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"■ {day.Date:yyyy/MM/dd} の収支（{SaleLabel(sale)}）合計 {day.Amount:N0} z{TimeSuffix(day.Seconds, day.Hourly)}");
        AppendAccounts(sb, day.Accounts);
        return sb.ToString();
    }

    /// <summary>期間の定型文。</summary>
    public static string FormatPeriod(PeriodSummary period, SaleMode sale)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"■ {period.From:yyyy/MM/dd}〜{period.To:yyyy/MM/dd} の収支（{SaleLabel(sale)}）合計 {period.Amount:N0} z{TimeSuffix(period.Seconds, period.Hourly)}");
        AppendAccounts(sb, period.Accounts);
        return sb.ToString();
    }

    public static string SaleLabel(SaleMode sale) => sale == SaleMode.Npc ? "NPC売り" : "露店売り";

    /// <summary>
    /// The suffix appears only when an hourly rate is present, and seconds alone never produce it,
    /// so a row with time but no rate prints just its amount. For example, hourly 12000 gives " / "
    /// plus the formatted seconds, then " / 時給 12,000 z".
    /// </summary>
    private static string TimeSuffix(int seconds, long? hourly)
        => hourly is not { } h ? "" : $" / {TimeMath.Format(seconds)} / 時給 {h:N0} z";

    private static void AppendAccounts(StringBuilder sb, IEnumerable<AccountTotal> accounts)
    {
        foreach (var account in accounts)
        {
            sb.AppendLine($"【{account.AccountName}】 {account.Amount:N0} z{TimeSuffix(account.Seconds, account.Hourly)}");
            foreach (var character in account.Characters)
            {
                sb.AppendLine($"  {character.CharacterName}: {character.Amount:N0} z{TimeSuffix(character.Seconds, character.Hourly)}");
                foreach (var place in character.Places)
                    sb.AppendLine($"    - {place.Label}: {place.Amount:N0} z{TimeSuffix(place.Seconds, place.Hourly)}");
            }
        }
    }
}
