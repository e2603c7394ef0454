namespace RoIncome.Core.Services;

/// <summary>時間まわりの計算。グループ行（PlaceTotal/CharacterTotal/AccountTotal）が共有する。</summary>
public static class TimeMath
{
    /// <summary>時給。計測のある分の額（timedAmount）と秒数から算出する。秒数が0以下ならnull。</summary>
    public static long? Hourly(long timedAmount, int seconds)
        => seconds > 0 ? (long)Math.Round(timedAmount * 3600.0 / seconds) : null;

    /// <summary>0:05 / 1:02:03。</summary>
    public static string Format(int seconds) => seconds <= 0
        ? ""
        : TimeSpan.FromSeconds(seconds) switch { { TotalHours: >= 1 } t => $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}", var t => $"{t.Minutes}:{t.Seconds:00}" };
}
