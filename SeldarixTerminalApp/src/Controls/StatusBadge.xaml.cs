/*
 * Colours a status pill from a text token: the Token property's change callback and the
 * constructor both call ApplyToken, which picks a background, border and foreground brush key and
 * binds them to the Pill, Dot and Txt elements. Label is a plain string dependency property with
 * an empty default.
 */
using System.Windows;
using System.Windows.Controls;

namespace Seldarix.Terminal.App.Controls;

/// <summary>Status pill: coloured dot + label. Tokens: inactive, blocked, warning, info, ready.</summary>
public partial class StatusBadge : UserControl
{
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register("Label", typeof(string), typeof(StatusBadge), new PropertyMetadata(""));
    public static readonly DependencyProperty TokenProperty =
        DependencyProperty.Register("Token", typeof(string), typeof(StatusBadge),
            new PropertyMetadata("", (d, _) => ((StatusBadge)d).ApplyToken()));

    public StatusBadge()
    {
        InitializeComponent();
        // The change callback does not run for the default empty Token, so the constructor applies
        // the default colours itself.
        ApplyToken();
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Token
    {
        get => (string)GetValue(TokenProperty);
        set => SetValue(TokenProperty, value);
    }

    private void ApplyToken()
    {
        // Matching trims and lowercases, so " Blocked " gives the red keys; null, empty or unknown
        // tokens fall to the green set.
        var (bg, border, fg) = Token?.Trim().ToLowerInvariant() switch
        {
            "inactive" or "neutral" => ("Card3Brush", "Border2Brush", "Text2Brush"),
            "blocked" or "red" => ("RedSoftBrush", "RedBorderBrush", "RedBrush"),
            "warning" or "amber" => ("AmberSoftBrush", "AmberBorderBrush", "AmberBrush"),
            "blue" or "info" => ("BlueSoftBrush", "BlueBorderBrush", "BlueBrush"),
            _ => ("GreenSoftBrush", "GreenBorderBrush", "GreenBrush"), // ready/success default
        };
        // SetResourceReference looks the key up dynamically, so the brush follows later changes to
        // that resource.
        Pill.SetResourceReference(Border.BackgroundProperty, bg);
        Pill.SetResourceReference(Border.BorderBrushProperty, border);
        // The dot and the text share the foreground key.
        Dot.SetResourceReference(System.Windows.Shapes.Ellipse.FillProperty, fg);
        Txt.SetResourceReference(TextBlock.ForegroundProperty, fg);
    }
}
