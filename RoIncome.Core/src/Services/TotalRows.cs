/*
 * Character and account rows nest place and character totals and derive rate and duration the same
 * way as place rows.
 */
namespace RoIncome.Core.Services;

/// <summary>キャラ行。入った場所ごとの内訳を持つ。</summary>
public sealed record CharacterTotal(Guid CharacterId, string CharacterName,
    long Amount, long TimedAmount, int Seconds,
    IReadOnlyList<PlaceTotal> Places)
{
    /// <summary>
    /// Uses TimedAmount, not Amount: 50000 over 1800 seconds gives 100000 per hour.
    /// </summary>
    public long? Hourly => TimeMath.Hourly(TimedAmount, Seconds);
    public string DurationText => TimeMath.Format(Seconds);
}

/// <summary>アカウント行。</summary>
public sealed record AccountTotal(Guid AccountId, string AccountName,
    long Amount, long TimedAmount, int Seconds,
    IReadOnlyList<CharacterTotal> Characters)
{
    /// <summary>
    /// Null when Seconds is zero or less.
    /// </summary>
    public long? Hourly => TimeMath.Hourly(TimedAmount, Seconds);
    public string DurationText => TimeMath.Format(Seconds);
}
