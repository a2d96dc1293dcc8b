/*
 * Attached Placeholder property that copies its text into AutomationProperties.HelpText, unless
 * the element already has help text of its own.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace MailVault.App.Views;

public static class Field
{
    /// <summary>
    /// The default is null, and every change runs OnPlaceholderChanged.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(Field),
            new FrameworkPropertyMetadata(null, OnPlaceholderChanged));

    public static string? GetPlaceholder(DependencyObject d) => (string?)d.GetValue(PlaceholderProperty);

    public static void SetPlaceholder(DependencyObject d, string? value) => d.SetValue(PlaceholderProperty, value);

    private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The placeholder describes the field for assistive technologies and can be overridden
        // by an AutomationProperties.HelpText of its own.
        if (!string.IsNullOrEmpty(AutomationProperties.GetHelpText(d)))
            return;

        // A null new value leaves HelpText unchanged.
        if (e.NewValue is string helpText)
            AutomationProperties.SetHelpText(d, helpText);
    }
}
