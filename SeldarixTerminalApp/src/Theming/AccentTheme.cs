using System.Windows;
using System.Windows.Media;

namespace Seldarix.Terminal.App.Theming;

/// <summary>
/// Publishes the brand accent and its shades as frozen application-wide brushes
/// under shared resource keys (accent, hover, subtle, on-accent text and tints).
/// </summary>
public static class AccentTheme
{
    // Default brand accent #15803D and its derived shades.
    private static readonly Color Accent = (Color)ColorConverter.ConvertFromString("#15803D");
    private static readonly Color Hover = (Color)ColorConverter.ConvertFromString("#166534");
    /// <summary>
    /// The leading byte is alpha: the same accent at decreasing opacity for the subtle, light and
    /// soft tints.
    /// </summary>
    private static readonly Color Subtle = (Color)ColorConverter.ConvertFromString("#2615803D");
    private static readonly Color LightTint = (Color)ColorConverter.ConvertFromString("#1F15803D");
    private static readonly Color SoftTint = (Color)ColorConverter.ConvertFromString("#0F15803D");

    public const string AccentKey = "AccentBrush";
    public const string HoverKey = "AccentHoverBrush";
    public const string SubtleKey = "AccentSubtleBrush";
    public const string OnKey = "AccentOnBrush";
    public const string LightKey = "AccentLightBrush";
    public const string SoftKey = "AccentSoftBrush";

    public static void InitializePos() => Apply(order: false);

    /// <summary>
    /// Writes the accent brushes into the application resources. The <paramref name="order"/>
    /// flag does not change the brushes that are applied.
    /// </summary>
    public static void Apply(bool order)
    {
        var app = Application.Current;
        // Without a running Application, such as in tests or designers, there is nowhere to write
        // resources, so nothing is applied.
        if (app is null) return;

        // Each call replaces the entries, so elements using DynamicResource on these keys pick up
        // the new brushes.
        app.Resources[AccentKey] = Frozen(Accent);
        app.Resources[HoverKey] = Frozen(Hover);
        app.Resources[SubtleKey] = Frozen(Subtle);
        app.Resources[OnKey] = Frozen(Colors.White);
        app.Resources[LightKey] = Frozen(LightTint);
        app.Resources[SoftKey] = Frozen(SoftTint);
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes are read-only and can be shared across threads and elements without
        // change tracking.
        brush.Freeze();
        return brush;
    }
}
