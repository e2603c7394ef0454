/*
 * Holds shared chart brushes: seven series colours parsed once from hex strings, a fallback grey
 * for later series, and fixed text, grid, band and background colours. Every brush is frozen,
 * which makes it read-only and usable from any thread, so one static instance can serve every
 * chart element. ForSeries maps a series index to its colour, and SummaryViewModel uses it for
 * legend swatches.
 */
using System.Linq;
using System.Windows.Media;

namespace RoIncome.App.Controls;

/// <summary>
/// チャート用のシリーズ色 7 色と描画用のブラシ。
/// </summary>
public static class ChartPalette
{
    /// <summary>
    /// ForSeries picks colours in array order: index 0 gets the first entry, and index 7 or higher
    /// gets Other.
    /// </summary>
    private static readonly string[] Hex =
    {
        "#2a78d6",
        "#eb6834",
        "#1baf7a",
        "#eda100",
        "#e87ba4",
        "#008300",
        "#4a3aa7",
    };

    /// <summary>パレットの色数を超えたシリーズに使う色。</summary>
    public static readonly Brush Other = Freeze(new SolidColorBrush(Color.FromRgb(154, 153, 147)));

    /// <summary>テキストの基調色。</summary>
    public static readonly Brush TextPrimary   = Freeze(new SolidColorBrush(Color.FromRgb(11, 11, 11)));
    public static readonly Brush TextSecondary = Freeze(new SolidColorBrush(Color.FromRgb(82, 81, 78)));

    /// <summary>グリッド線（描く場合でも極めて薄く）。</summary>
    public static readonly Brush Grid = Freeze(new SolidColorBrush(Color.FromRgb(232, 231, 226)));

    /// <summary>基線。</summary>
    public static readonly Brush Baseline = Freeze(new SolidColorBrush(Color.FromRgb(184, 183, 177)));

    /// <summary>ホバー行・ドラッグ選択範囲の淡色ハイライト。</summary>
    public static readonly Brush HoverBand    = Freeze(new SolidColorBrush(Color.FromRgb(241, 241, 238)));
    public static readonly Brush SelectedBand = Freeze(new SolidColorBrush(Color.FromRgb(228, 238, 250)));

    /// <summary>図の背景色。</summary>
    public static readonly Brush Surface = Freeze(new SolidColorBrush(Color.FromRgb(252, 252, 251)));

    /// <summary>
    /// Must stay below Hex. Static initializers run in textual order, so declaring this first would
    /// read Hex while it is still null.
    /// </summary>
    private static readonly Brush[] Series = Hex
        .Select(h => Freeze(new SolidColorBrush((Color)ColorConverter.ConvertFromString(h))))
        .ToArray();

    /// <summary>
    /// シリーズの色。範囲外の index には Other を返す。
    /// </summary>
    public static Brush ForSeries(int index) =>
        index >= 0 && index < Series.Length ? Series[index] : Other;

    /// <summary>
    /// Returns the same brush so it can wrap an initializer inline.
    /// </summary>
    private static Brush Freeze(Brush b) { b.Freeze(); return b; }
}
