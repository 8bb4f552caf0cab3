using System;
using System.Collections.Generic;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Cart;

namespace Seldarix.Terminal.Core.Offline;

/// <summary>
/// The register's cart saved under <see cref="OfflineKeys.StashedCart"/> when a session is ended
/// by force, so the same cashier can pick it up on the next sign-in.
/// </summary>
public class StashedCart
{
    /// <summary>A stash older than this is discarded rather than restored.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(12);

    public string UserId { get; set; } = "";
    public string? BranchId { get; set; }
    /// <summary>Price snapshot the lines were priced under; a different one on restore only warns.</summary>
    public string? PriceSnapshotId { get; set; }
    public List<CartLine> Lines { get; set; } = new();
    public Customer? Customer { get; set; }
    public string? WalkInName { get; set; }
    public PosDiscountType? Discount { get; set; }
    public string? DiscountIdNumber { get; set; }
    public string? DiscountApprovedBy { get; set; }
    public DateTimeOffset StashedAt { get; set; }

    /// <summary>
    /// Only the cashier who stashed the cart, in the same branch, and within <see cref="MaxAge"/>
    /// of the stash may restore it. A missing branch counts the same as an empty one.
    /// </summary>
    public bool IsClaimableBy(string userId, string? branchId, DateTimeOffset now) =>
        UserId.Length > 0
        && UserId == userId
        && (BranchId ?? "") == (branchId ?? "")
        && now - StashedAt <= MaxAge;
}
