using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.Cart;

public static class PosDiscountTypeExtensions
{
    /// <summary>
    /// Copies only the fields the preview math needs.
    /// </summary>
    public static DiscountTypeInfo ToDiscountInfo(this PosDiscountType type) => new()
    {
        Id = type.Id,
        Code = type.Code,
        Type = type.Type,
        Value = type.Value,
        RequiresVatExemption = type.RequiresVatExemption
    };

    /// <summary>Compact chip label for the 82 mm strip: the code when it reads as one (SC, PWD),
    /// else the first word of the name, cut at 12 characters (e.g. "DepEd Promo" shows as "DepEd").</summary>
    public static string ShortLabel(this PosDiscountType type)
    {
        var code = (type.Code ?? "").Trim();
        // A code counts only when 1 to 6 characters with no underscore or whitespace; it is
        // uppercased.
        if (code.Length is > 0 and <= 6 && !code.Contains('_')
            && !code.Any(char.IsWhiteSpace))
            return code.ToUpperInvariant();

        var word = type.Name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        // A name with no words falls back to "Discount".
        return word.Length <= 12 ? (word.Length > 0 ? word : "Discount") : word[..12];
    }

    /// <summary>POS-offered types for a surface: the outlet's active types for the scope, with an
    /// offline-unsafe type (requires approval) hidden offline — the web QuickSale rule.</summary>
    public static IEnumerable<PosDiscountType> ForScope(
        this IEnumerable<PosDiscountType> types, string appliesTo, bool isOffline = false)
        => types.Where(t => t.IsActive && t.AppliesTo == appliesTo)
                .Where(t => !isOffline || !t.RequiresApproval)
                .OrderBy(t => t.SortOrder);
}
