/*
 * Immutable shapes for a daily stacked bar chart: each BarDay holds a date, a total and segments
 * that refer to a ChartSeries by index.
 */
using RoIncome.Core.Models;

namespace RoIncome.Core.Services;

public sealed record BarSegment(int SeriesIndex, string Name, long Amount);

public sealed record BarDay(DateOnly Date, long Total, IReadOnlyList<BarSegment> Segments);

public sealed record ChartSeries(int Index, string Name);

public sealed record BarChartData(IReadOnlyList<BarDay> Days, IReadOnlyList<ChartSeries> Series);
