/*
 * Formats amounts for one-way binding with thousands separators and a unit suffix. Any other
 * value, including null, shows as an empty string.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RoIncome.App.Converters;

/// <summary>long を "1,234 z" の形に整える（集計のアカウント別内訳で使う）。</summary>
public sealed class ZenyConverter : IValueConverter
{
    /// <summary>
    /// Interpolation uses the current thread's culture, not the culture argument. Under en-US,
    /// 1234567 becomes "1,234,567 z".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is long l ? $"{l:N0} z" : value is int i ? $"{i:N0} z" : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>long を "1,234 z/h" の形に整える。</summary>
public sealed class HourlyConverter : IValueConverter
{
    /// <summary>
    /// Only long is accepted here; an int shows as an empty string. A null PeriodHourly also shows
    /// as an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is long l ? $"{l:N0} z/h" : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
