using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.Cart;

/// <summary>Pure rules for batch override - the FEFO default plus a cashier correcting what it
/// chose. No UI types, so each rule is unit-testable.</summary>
public static class BatchOverrideRules
{
    /// <summary>
    /// Permission key checked by callers before IsAvailable is asked.
    /// </summary>
    public const string Permission = "pos.batch.override";

    /// <summary>The override needs the permission, an online terminal and a product that tracks
    /// batches; offline it is unavailable.</summary>
    public static bool IsAvailable(bool hasPermission, bool isOffline, bool trackBatches)
        => hasPermission && !isOffline && trackBatches;

    /// <summary>The entered lot number. Blank means no lot, so " " is the same as null.</summary>
    public static string? Normalize(string? lotNumber)
    {
        var trimmed = lotNumber?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>True when the entered lot or expiry date differs from the selected batch's;
    /// lots compare case-insensitively and dates by day.</summary>
    public static bool IsChanged(PosBatch selected, string? lotNumber, DateTime? expiryDate)
    {
        // Both sides go through Normalize, so a blank entry equals a batch with no lot, and only
        // the date part of expiry counts.
        var normLot = Normalize(lotNumber);
        var normExpiry = expiryDate?.Date;
        // A null selected batch compares as no lot and no expiry.
        var currentExpiry = selected?.ExpiryDate?.Date;
        return !string.Equals(normLot, Normalize(selected?.LotNumber), StringComparison.OrdinalIgnoreCase)
            || normExpiry != currentExpiry;
    }

    /// <summary>Null when the entry is savable. A date without a lot is refused: the date cannot
    /// identify a batch on its own.</summary>
    public static string? Validate(string? lotNumber, DateTime? expiryDate)
        => Normalize(lotNumber) is null && expiryDate.HasValue
            ? "Enter a lot number for this expiry date"
            : null;
}
