/*
 * Two WPF converters, each shared through a static Instance: one maps an int to whether it equals
 * the binding parameter, the other shows DateTime values in local time.
 */
using System.Globalization;
using System.Windows.Data;

namespace MailVault.App.Views;

public sealed class IntEqualsConverter : IValueConverter
{
    public static IntEqualsConverter Instance { get; } = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is int i && int.TryParse(parameter?.ToString(), out var p) && i == p;
    /// <summary>
    /// A true value writes the parameter back as an int; false or an unparsable parameter leaves
    /// the source unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true && int.TryParse(parameter?.ToString(), out var p) ? p : Binding.DoNothing;
}

/// <summary>A UTC time of the archive shown in local time.</summary>
public sealed class LocalTimeConverter : IValueConverter
{
    public static LocalTimeConverter Instance { get; } = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is DateTime t ? t.ToLocalTime() : value;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
