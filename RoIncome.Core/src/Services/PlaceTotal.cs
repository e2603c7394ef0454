/*
 * Totals for one place; rate and duration text are derived on each read.
 */
using RoIncome.Core.Models;

namespace RoIncome.Core.Services;

/// <summary>1つの場での合計。</summary>
public sealed record PlaceTotal(string Label, PlaceKind Kind,
    int Runs, long Amount, long TimedAmount, int Seconds)
{
    /// <summary>
    /// Null when Seconds is 0 or less.
    /// </summary>
    public long? Hourly => TimeMath.Hourly(TimedAmount, Seconds);
    public string DurationText => TimeMath.Format(Seconds);
}
