namespace Seldarix.Terminal.Core.Cart;

public class DiscountTypeInfo
{
    public string Id { get; set; } = "";
    public string? Code { get; set; }
    public string Type { get; set; } = "percentage";
    public decimal Value { get; set; }
    public bool RequiresVatExemption { get; set; }
}

/// <summary>The POS's client-side preview of the discount the engine will take for the selected
/// type. Display only: the API recomputes the real amount, and the cashier sees the server's
/// figure after sending.</summary>
public static class DiscountMath
{
    /// <summary>12% VAT: a VAT-inclusive price divided by this gives the VAT-exclusive base.</summary>
    private const decimal ExemptionFactor = 1.12m;

    public static decimal ComputePreview(DiscountTypeInfo? type, decimal subtotal, bool isVatInclusive = true)
    {
        // A null type or a non-positive subtotal previews no discount.
        if (type is null || subtotal <= 0) return 0;
        // SC/PWD: base = subtotal / 1.12, then base x Value% + (subtotal - base).
        if (type.RequiresVatExemption && isVatInclusive)
        {
            // Example: subtotal 112, 20% gives base 100, VAT 12, discount 100 x 0.20 + 12 = 32.00.
            var baseAmount = subtotal / ExemptionFactor;
            var vatExempt = subtotal - baseAmount;
            return Round2(baseAmount * (type.Value / 100) + vatExempt);
        }
        // Plain percentage, and SC/PWD on non-VAT-inclusive lines: price x Value%.
        if (type.RequiresVatExemption || type.Type == "percentage")
            return Round2(subtotal * (type.Value / 100));
        // Fixed peso.
        return Round2(Math.Min(type.Value, subtotal));
    }

    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
