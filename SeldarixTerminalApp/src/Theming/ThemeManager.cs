/*
 * Keeps a light and a dark palette of hex colors and writes one of them into the application's
 * resource dictionary under fixed brush keys. IsDark turns a stored theme name into a flag, and
 * both Initialize and Apply end in Apply, which picks a palette and replaces every key with a new
 * frozen brush built by Frozen. Because each key receives a new brush object rather than a changed
 * one, only elements that look the keys up dynamically follow a switch.
 */
using System.Windows;
using System.Windows.Media;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace Seldarix.Terminal.App.Theming;

// 看板主题：只有浅/深 2 套调色板，运行时重写
// Application.Resources 里各品牌/语义色键，所有控件静态引用 DynamicResource 即随之
// 切换。
public static class ThemeManager
{
    /// <summary>
    /// The string values, not the constant names, are the resource keys: BorderKey maps to
    /// "BorderBrush2" while BorderStrongKey maps to "Border2Brush".
    /// </summary>
    public const string BgKey = "BgBrush";
    public const string Bg2Key = "Bg2Brush";
    public const string CardKey = "CardBrush";
    public const string Card2Key = "Card2Brush";
    public const string Card3Key = "Card3Brush";
    public const string BorderKey = "BorderBrush2";
    public const string BorderStrongKey = "Border2Brush";
    public const string TextKey = "TextBrush";
    public const string Text2Key = "Text2Brush";
    public const string Text3Key = "Text3Brush";
    public const string GreenKey = "GreenBrush";
    public const string GreenSoftKey = "GreenSoftBrush";
    public const string GreenBorderKey = "GreenBorderBrush";
    public const string RedBorderKey = "RedBorderBrush";
    public const string RedKey = "RedBrush";
    public const string RedSoftKey = "RedSoftBrush";
    public const string OrangeKey = "OrangeBrush";
    public const string OrangeSoftKey = "OrangeSoftBrush";
    public const string AmberKey = "AmberBrush";
    public const string AmberSoftKey = "AmberSoftBrush";
    public const string AmberBorderKey = "AmberBorderBrush";
    public const string BlueKey = "BlueBrush";
    public const string BlueSoftKey = "BlueSoftBrush";
    public const string BlueBorderKey = "BlueBorderBrush";
    public const string TealKey = "TealBrush";
    public const string TealSoftKey = "TealSoftBrush";
    public const string WarnKey = "WarnBrush";
    public const string ScrimKey = "ScrimBrush";
    public const string VeilKey = "VeilBrush";

    /// <summary>
    /// Trims and ignores case, so " Dark " matches; null, empty or any other name gives false,
    /// which selects the light palette.
    /// </summary>
    public static bool IsDark(string? theme) =>
        string.Equals(theme?.Trim(), "dark", StringComparison.OrdinalIgnoreCase);

    // 冷启动（窗口构造早期）先铺色，避免浅色默认闪一下：
    public static void Initialize(string? theme) => Apply(IsDark(theme));

    public static void Apply(bool dark)
    {
        var app = Application.Current;
        // With no Application instance there is no resource dictionary to write, so the call does
        // nothing.
        if (app == null) return;
        var p = dark ? Dark : Light;
        // A color only changes with the theme if its key is assigned here, so a new Palette field
        // also needs its own key constant and assignment line.
        var res = app.Resources;
        res[BgKey] = Frozen(p.Bg);
        res[Bg2Key] = Frozen(p.Bg2);
        res[CardKey] = Frozen(p.Card);
        res[Card2Key] = Frozen(p.Card2);
        res[Card3Key] = Frozen(p.Card3);
        res[BorderKey] = Frozen(p.Border);
        res[BorderStrongKey] = Frozen(p.BorderStrong);
        res[TextKey] = Frozen(p.Text);
        res[Text2Key] = Frozen(p.Text2);
        res[Text3Key] = Frozen(p.Text3);
        res[GreenKey] = Frozen(p.Green);
        res[GreenSoftKey] = Frozen(p.GreenSoft);
        res[GreenBorderKey] = Frozen(p.GreenBorder);
        res[RedBorderKey] = Frozen(p.RedBorder);
        res[RedKey] = Frozen(p.Red);
        res[RedSoftKey] = Frozen(p.RedSoft);
        res[OrangeKey] = Frozen(p.Orange);
        res[OrangeSoftKey] = Frozen(p.OrangeSoft);
        res[AmberKey] = Frozen(p.Amber);
        res[AmberSoftKey] = Frozen(p.AmberSoft);
        res[AmberBorderKey] = Frozen(p.AmberBorder);
        res[BlueKey] = Frozen(p.Blue);
        res[BlueSoftKey] = Frozen(p.BlueSoft);
        res[BlueBorderKey] = Frozen(p.BlueBorder);
        res[TealKey] = Frozen(p.Teal);
        res[TealSoftKey] = Frozen(p.TealSoft);
        res[WarnKey] = Frozen(p.Warn);
        res[ScrimKey] = Frozen(p.Scrim);
        res[VeilKey] = Frozen(p.Veil);
    }

    private static SolidColorBrush Frozen(string hex)
    {
        // ColorConverter 支持 "#RRGGBB" 与 "#AARRGGBB"（首位为 Alpha）
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        // Freezing makes the brush immutable, lets it be used from any thread and lets WPF skip
        // change tracking for it.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Arguments are positional and must follow the Palette parameter order. In eight-digit values
    /// the alpha comes first, so #1F16a37b is the green at 0x1F = 31 of 255, about 12% opacity.
    /// </summary>
    private static readonly Palette Light = new(
        "#f0f0f8", "#f8f8fc", "#ffffff", "#f4f4fa", "#eeeef8",
        "#12000000", "#1F000000", "#1a1a2e", "#7070a0", "#a0a0c0",
        "#16a37b", "#1F16a37b", "#6616a37b", "#66f43f5e",
        "#f43f5e", "#1Af43f5e", "#f97316", "#1Ff97316",
        "#d97706", "#1Fd97706", "#66d97706", "#3b82f6", "#1F3b82f6",
        "#663b82f6", "#0d9488", "#1F0d9488", "#b45309", "#66000000", "#D9FFFFFF");

    /// <summary>
    /// Same order as Light; the RedBorder, Red, Orange, OrangeSoft and Warn entries match the light
    /// palette exactly, so those colors stay the same in both themes.
    /// </summary>
    private static readonly Palette Dark = new(
        "#0f0f13", "#16161d", "#1a1a24", "#202030", "#252538",
        "#12FFFFFF", "#1FFFFFFF", "#f0f0f5", "#8888a8", "#5a5a7a",
        "#117e61", "#33117e61", "#66117e61", "#66f43f5e",
        "#f43f5e", "#24f43f5e", "#f97316", "#1Ff97316",
        "#fbbf24", "#2Efbbf24", "#66fbbf24", "#60a5fa", "#2660a5fa",
        "#6660a5fa", "#16a37b", "#1F16a37b", "#b45309", "#99000000", "#D90F0F13");

    /// <summary>
    /// Holds 29 hex strings, one for each key that Apply writes; an unparsable string makes
    /// ColorConverter throw inside Apply.
    /// </summary>
    private sealed record Palette(
        string Bg, string Bg2, string Card, string Card2, string Card3,
        string Border, string BorderStrong, string Text, string Text2, string Text3,
        string Green, string GreenSoft, string GreenBorder, string RedBorder,
        string Red, string RedSoft, string Orange, string OrangeSoft,
        string Amber, string AmberSoft, string AmberBorder, string Blue, string BlueSoft,
        string BlueBorder, string Teal, string TealSoft, string Warn, string Scrim, string Veil);
}
