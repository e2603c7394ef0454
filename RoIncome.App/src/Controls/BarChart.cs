/*
 * Draws a daily stacked-bar chart and tracks which day the mouse is over or has clicked. OnRender
 * paints, in order, the background, the selected and hover bands, gridlines with value labels, the
 * bars, the baseline, the date labels and finally the hovered day's tooltip, so later layers cover
 * earlier ones. Every pixel position comes from PlotArea and the per-day slot width, and IndexAt
 * reverses that mapping for mouse events. The mouse handlers update _hoverIndex or SelectedDate
 * and then trigger a redraw.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RoIncome.Core.Services;

namespace RoIncome.App.Controls;

/// <summary>日別の積み上げ棒グラフ(データは<see cref="BarChartData"/>)。</summary>
public sealed class BarChart : FrameworkElement
{
    /// <summary>
    /// Margins outside the plot area that hold the value labels on the left and the date labels
    /// below.
    /// </summary>
    private const double PadLeft = 64;
    private const double PadRight = 12;
    private const double PadTop = 12;
    private const double PadBottom = 26;
    private const double SegmentGap = 2;
    private const double CornerRadius = 4;

    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(
            nameof(Data), typeof(BarChartData), typeof(BarChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>クリックで選択され、背景帯で強調する日付(双方向バインド)。</summary>
    public static readonly DependencyProperty SelectedDateProperty =
        DependencyProperty.Register(
            nameof(SelectedDate), typeof(DateOnly?), typeof(BarChart),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender
                | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public BarChartData? Data
    {
        get => (BarChartData?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }
    public DateOnly? SelectedDate
    {
        get => (DateOnly?)GetValue(SelectedDateProperty);
        set => SetValue(SelectedDateProperty, value);
    }

    /// <summary>
    /// Index of the hovered day in Data.Days, or -1 when no day is hovered.
    /// </summary>
    private int _hoverIndex = -1;

    public BarChart()
    {
        // Keeps the tooltip and clamped labels from painting outside the control.
        ClipToBounds = true;
        Cursor = Cursors.Hand;
    }

    // ---- レイアウト ----
    private Rect PlotArea => new(PadLeft, PadTop, Math.Max(0, ActualWidth - PadLeft - PadRight),
                                 Math.Max(0, ActualHeight - PadTop - PadBottom));
    /// <summary>
    /// Returning 0 for an empty list avoids dividing by zero.
    /// </summary>
    private double SlotWidth(int count) => count == 0 ? 0 : PlotArea.Width / count;

    /// <summary>
    /// Maps a point to a day index, or returns -1. Only the horizontal range is limited to the plot
    /// area. Because plot.Top minus PadTop is 0, the vertical test accepts the full control height,
    /// including the date-label strip.
    /// </summary>
    private int IndexAt(Point p)
    {
        var days = Data?.Days;
        if (days == null || days.Count == 0) return -1;
        var plot = PlotArea;
        if (p.X < plot.Left || p.X >= plot.Right || p.Y < plot.Top - PadTop || p.Y > plot.Bottom + PadBottom)
            return -1;
        int i = (int)((p.X - plot.Left) / SlotWidth(days.Count));
        // This range check catches a point that lands exactly on the right edge after
        // floating-point division.
        return i >= 0 && i < days.Count ? i : -1;
    }

    /// <summary>
    /// Picks the tick step from the sequence 1, 2, 2.5, 5 and 10 times a power of ten so that the
    /// given number of ticks covers max. For example, max 1234 gives raw 308.5, pow 100 and s
    /// 3.085, which rounds up to 5, so the step is 500 and the axis max is 2000. A non-positive max
    /// returns (4, 1), so the axis max is never zero.
    /// </summary>
    private static (double Max, double Step) NiceScale(long max, int ticks = 4)
    {
        if (max <= 0) return (ticks, 1);
        double raw = (double)max / ticks, pow = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double s = raw / pow, nice = (s <= 1 ? 1 : s <= 2 ? 2 : s <= 2.5 ? 2.5 : s <= 5 ? 5 : 10) * pow;
        return (nice * ticks, nice);
    }

    /// <summary>
    /// Shortens an axis value with a suffix, for example 1500 becomes "1.5k" and 2000000 becomes
    /// "2M".
    /// </summary>
    private static string Compact(double v) => v >= 1e9 ? $"{v / 1e9:0.##}G"
        : v >= 1e6 ? $"{v / 1e6:0.##}M" : v >= 1000 ? $"{v / 1000:0.##}k" : $"{v:0}";
    /// <summary>
    /// Passes the current DPI so the text is sized correctly on high-DPI displays.
    /// </summary>
    private FormattedText Text(string s, double size, Brush brush, bool bold = false) => new(s,
        CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal,
            bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
        size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    // ---- 描画 ----
    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(ChartPalette.Surface, null, new Rect(0, 0, ActualWidth, ActualHeight));
        var data = Data;
        var plot = PlotArea;
        // The surface is still painted when there is no data or no room to draw.
        if (data == null || data.Days.Count == 0 || plot.Width <= 0 || plot.Height <= 0) return;
        var days = data.Days;

        // Y: 日ごとの合計の最大値から切りのよい目盛を決める
        var (max, step) = NiceScale(Enumerable.Max(days, d => d.Total));
        // Converts a value to a y pixel, with 0 at the plot bottom and the axis max at the top.
        // The axis max from NiceScale is always positive, so this division is defined.
        double Y(double value) => plot.Bottom - value / max * plot.Height;

        double slot = SlotWidth(days.Count);
        // With a 20 px slot the bar is 13 px wide; narrow slots still get a 1 px bar, and wide
        // ones stop at 36 px.
        double barW = Math.Clamp(slot * 0.65, 1, 36);

        // 選択日・ホバー日の背景帯
        for (int i = 0; i < days.Count; i++)
        {
            // When the selected day is also hovered, the selected band wins.
            Brush? band = days[i].Date == SelectedDate ? ChartPalette.SelectedBand
                : i == _hoverIndex ? ChartPalette.HoverBand : null;
            if (band != null)
                dc.DrawRectangle(band, null, new Rect(plot.Left + slot * i, plot.Top, slot, plot.Height));
        }

        // 数値軸の目盛線とラベル
        var gridPen = new Pen(ChartPalette.Grid, 1);
        // Adding half a step absorbs floating-point drift so the top tick at max is still drawn.
        // Zero gets no gridline here because the baseline covers it.
        for (double tick = step; tick <= max + step / 2; tick += step)
        {
            // Rounding and then adding 0.5 centres the 1 px line on a pixel row so it renders
            // sharp.
            double ty = Math.Round(Y(tick)) + 0.5;
            dc.DrawLine(gridPen, new Point(plot.Left, ty), new Point(plot.Right, ty));
            var lbl = Text(Compact(tick), 11, ChartPalette.TextSecondary);
            dc.DrawText(lbl, new Point(plot.Left - 8 - lbl.Width, ty - lbl.Height / 2));
        }
        // Y軸の0ラベル
        var zero = Text("0", 11, ChartPalette.TextSecondary);
        dc.DrawText(zero, new Point(plot.Left - 8 - zero.Width, plot.Bottom - zero.Height / 2));

        // 積み上げ棒
        for (int i = 0; i < days.Count; i++)
        {
            double x = plot.Left + slot * i + (slot - barW) / 2;
            double cum = 0;
            var segs = days[i].Segments;
            for (int s = 0; s < segs.Count; s++)
            {
                double yBottom = Y(cum), yTop = Y(cum + segs[s].Amount);
                cum += segs[s].Amount;
                // Raising the lower edge of every segment after the first leaves a visible gap
                // between stacked segments.
                if (s > 0) yBottom -= SegmentGap;   // 段の間に隙間を空ける
                double h = yBottom - yTop;
                // Skips segments that are too thin to see, including ones the gap has used up.
                if (h <= 0.5) continue;
                var brush = ChartPalette.ForSeries(segs[s].SeriesIndex);
                var rect = new Rect(x, yTop, barW, h);
                if (s == segs.Count - 1) dc.DrawGeometry(brush, null, TopRounded(rect));  // 最上段だけ上辺を丸める
                else dc.DrawRectangle(brush, null, rect);
            }
        }

        // 基準線(棒の上に描く)
        dc.DrawLine(new Pen(ChartPalette.Baseline, 1),
            new Point(plot.Left, Math.Round(plot.Bottom) + 0.5), new Point(plot.Right, Math.Round(plot.Bottom) + 0.5));

        // X軸: ラベルが重ならない間隔で、最新日から数えて表示
        int stride = Math.Max(1, (int)Math.Ceiling(44 / Math.Max(slot, 0.001)));
        for (int i = 0; i < days.Count; i++)
        {
            // Counting from the last day means the most recent date always gets a label.
            if ((days.Count - 1 - i) % stride != 0) continue;
            var lbl = Text(days[i].Date.ToString("M/d", CultureInfo.InvariantCulture), 11, ChartPalette.TextSecondary);
            double cx = plot.Left + slot * (i + 0.5);
            dc.DrawText(lbl, new Point(
                Math.Clamp(cx - lbl.Width / 2, plot.Left, Math.Max(plot.Left, plot.Right - lbl.Width)),
                plot.Bottom + 5));
        }

        // ホバー中の日のツールチップ
        if (_hoverIndex >= 0 && _hoverIndex < days.Count)
            DrawTooltip(dc, days[_hoverIndex], plot.Left + slot * (_hoverIndex + 0.5), plot, data.Series.Count > 1);

    }

    /// <summary>
    /// Builds the tooltip as rows with two columns: a left text (with an optional colour swatch)
    /// and a right-aligned amount. The box is sized to the widest entry in each column.
    /// </summary>
    private void DrawTooltip(DrawingContext dc, BarDay day, double anchorX, Rect plot, bool showSegments)
    {
        // 1行目は日付と合計、以降は系列ごとの内訳
        var lines = new List<(Brush? Swatch, FormattedText A, FormattedText B)>
        {
            (null, Text(day.Date.ToString("yyyy/MM/dd (ddd)", CultureInfo.CurrentCulture), 12, ChartPalette.TextPrimary, bold: true),
                   Text($"{day.Total:N0} z", 12, ChartPalette.TextPrimary, bold: true)),
        };
        // The per-series breakdown appears only when there is more than one series, sorted from
        // largest amount to smallest.
        if (showSegments)
            foreach (var s in day.Segments.OrderByDescending(s => s.Amount))
                lines.Add((ChartPalette.ForSeries(s.SeriesIndex), Text(s.Name, 12, ChartPalette.TextSecondary),
                           Text($"{s.Amount:N0} z", 12, ChartPalette.TextPrimary)));
        if (day.Total == 0)
            lines.Add((null, Text("記録なし", 12, ChartPalette.TextSecondary), Text("", 12, ChartPalette.TextSecondary)));

        double colA = lines.Max(l => (l.Swatch != null ? 16 : 0) + l.A.Width), colB = lines.Max(l => l.B.Width);
        // Uses 8 px of padding on each side plus a 16 px gap between the columns.
        double tipW = 16 + colA + 16 + colB;
        // Each row adds 3 px of spacing, and the final spacing is removed again.
        double tipH = 16 + lines.Sum(l => l.A.Height + 3) - 3;

        double x = anchorX + 14;
        // Places the box 14 px right of the bar centre, or flips it to the left when it would run
        // past the right edge.
        if (x + tipW > ActualWidth - 2) x = anchorX - 14 - tipW;
        x = Math.Max(2, x);
        double y = Math.Clamp(plot.Top + 4, 2, Math.Max(2, ActualHeight - tipH - 2));

        dc.DrawRoundedRectangle(Brushes.White, new Pen(ChartPalette.Baseline, 1), new Rect(x, y, tipW, tipH), 4, 4);
        double ty = y + 8;
        foreach (var (sw, a, b) in lines)
        {
            double dx = x + 8;
            if (sw != null)
            {
                dc.DrawRoundedRectangle(sw, null, new Rect(dx, ty + (a.Height - 10) / 2, 10, 10), 2, 2);
                dx += 16;
            }
            dc.DrawText(a, new Point(dx, ty));
            dc.DrawText(b, new Point(x + tipW - 8 - b.Width, ty));   // 値は右揃え
            ty += a.Height + 3;
        }
    }

    /// <summary>上辺の角だけを丸めた四角形。</summary>
    private static Geometry TopRounded(Rect r)
    {
        // Limits the radius to half the width and to the full height so the two arcs never overlap
        // on thin or short bars.
        double rad = Math.Min(CornerRadius, Math.Min(r.Width / 2, r.Height));
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(r.Left, r.Bottom), isFilled: true, isClosed: true);
            c.LineTo(new Point(r.Left, r.Top + rad), isStroked: false, isSmoothJoin: false);
            c.ArcTo(new Point(r.Left + rad, r.Top), new Size(rad, rad), 0, false, SweepDirection.Clockwise, false, false);
            c.LineTo(new Point(r.Right - rad, r.Top), isStroked: false, isSmoothJoin: false);
            c.ArcTo(new Point(r.Right, r.Top + rad), new Size(rad, rad), 0, false, SweepDirection.Clockwise, false, false);
            c.LineTo(new Point(r.Right, r.Bottom), isStroked: false, isSmoothJoin: false);
        }
        // Freezing makes the geometry read-only, which lets WPF render it without tracking
        // changes.
        g.Freeze();
        return g;
    }

    // ---- ホバー・クリック ----
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = IndexAt(e.GetPosition(this));
        // Redraws only when the hovered day changes, not on every mouse move.
        if (i == _hoverIndex) return;
        _hoverIndex = i;
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _hoverIndex = -1;
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        int i = IndexAt(e.GetPosition(this));
        // A click outside any day leaves the current selection unchanged. Setting SelectedDate
        // triggers a redraw and updates the two-way binding.
        if (i >= 0 && Data is { } d) SelectedDate = d.Days[i].Date;
    }

    // 描画のない部分でもマウス操作を受け取る
    protected override HitTestResult? HitTestCore(PointHitTestParameters p) => new PointHitTestResult(this, p.HitPoint);
}
