namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// One display row in a product's Price Levels panel — the server-resolved
/// base price plus each applicable tier, in order. Pre-formatted and pre-colored
/// so the XAML is a dumb itemsSource renderer (mirrors ProductGridRows /
/// ProductTierRow).
/// </summary>
public class PriceLevelDisplayRow
{
    public PriceLevelDisplayRow(string code, bool isDefault, string priceText, string badgeBg, string badgeFg,
        string name = "", string description = "")
    {
        Name = name;
        Description = description;
        Code = code;
        IsDefault = isDefault;
        PriceText = priceText;
        BadgeBg = badgeBg;
        BadgeFg = badgeFg;
    }

    /// <summary>
    /// The system "base" row is styled distinctly from the cycled tier rows —
    /// this is a product-agnostic constant so it lives here rather than in
    /// a server round-trip (the API only exposes the pseudo-level's *price*,
    /// not a display name/colour).
    /// </summary>
    public static readonly (string Bg, string Fg) BaseColor = ("#1F6C63FF", "#8B84FF");

    private static readonly (string Bg, string Fg)[] Cycle =
    [
        ("#1FF97316", "#F97316"),
        ("#1F16A37B", "#16A37B"),
        ("#1FFBBF24", "#FBBF24"),
        ("#1F22D3A0", "#22D3A0"),
        ("#1FE879F9", "#E879F9"),
    ];

    /// <summary>
    /// Wraps with modulo, so the sixth tier reuses the first colour; a negative index would throw.
    /// </summary>
    public static (string Bg, string Fg) CycleColor(int index) => Cycle[index % Cycle.Length];

    public string Code { get; }
    public string Name { get; }
    public string Description { get; }
    public bool HasName => !string.IsNullOrWhiteSpace(Name);
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);
    public bool IsDefault { get; }
    public string PriceText { get; }
    public string BadgeBg { get; }
    public string BadgeFg { get; }
}
