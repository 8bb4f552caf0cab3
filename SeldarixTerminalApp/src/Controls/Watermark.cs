using System.Windows;

namespace Seldarix.Terminal.App.Controls;

/// <summary>
/// Declared in this file but not used by Watermark.
/// </summary>
public enum AppButtonVariant { Primary, Ghost, Icon, Danger }

/// <summary>
/// Attached property — placeholder ("ghost") text for a TextBox. Set with <c>Watermark.Text</c>.
/// </summary>
public static class Watermark
{
    /// <summary>
    /// Attached with an empty default, so a TextBox without a value shows no placeholder.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Watermark),
            new PropertyMetadata(""));

    /// <summary>
    /// Templates read the value through these accessors; the names must stay GetText and SetText
    /// for XAML to resolve Watermark.Text.
    /// </summary>
    public static string GetText(DependencyObject target) => (string)target.GetValue(TextProperty);
    public static void SetText(DependencyObject target, string value) => target.SetValue(TextProperty, value);
}
