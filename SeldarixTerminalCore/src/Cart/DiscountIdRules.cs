namespace Seldarix.Terminal.Core.Cart;

/// <summary>ID-number filtering for discount fields — the PC port of apps/web/src/lib/discount-id.ts.
/// The typed/scanned value is filtered at input.</summary>
public static class DiscountIdRules
{
    /// <summary>Customer discount-ID box cap (web DISCOUNT_ID_MAX).</summary>
    public const int MaxLength = 100;

    /// <summary>Letters, digits and hyphens only. Letters are ASCII a-z/A-Z on purpose — PWD/SC IDs
    /// are Latin — and the Unicode letter group stays out, matching web.</summary>
    public static bool IsAllowed(char c) => char.IsAsciiLetterOrDigit(c) || c == '-';

    /// <summary>Drops every disallowed character and caps the length — the web inputHandler behaviour.</summary>
    public static string Sanitize(string? text)
        => string.IsNullOrEmpty(text)
            ? ""
            : new string(text.Where(IsAllowed).Take(MaxLength).ToArray());
}
