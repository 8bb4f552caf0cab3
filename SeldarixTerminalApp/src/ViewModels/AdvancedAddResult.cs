using System.Windows;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Result DTO for adding a new line: the chosen product row, quantity, price tier,
/// batch and discount type, plus the optional custom price, selling unit, pack size
/// and discount values.
/// </summary>
public record AdvancedAddResult(
    ProductRow Row,
    decimal Quantity,
    PosPriceTier Tier,
    PosBatch Batch,
    PosDiscountType Discount,
    decimal? CustomPrice = null,
    string SellUom = "base",
    decimal PackSize = 1m,
    decimal? DiscountPercent = null,
    decimal? DiscountFixed = null);

/// <summary>
/// Edit-mode result for an existing line. Mirrors <see cref="AdvancedAddResult"/> but
/// carries ids (price level, batch, discount type) instead of the full objects and
/// has no product row.
/// </summary>
public record AdvancedAddEdit(
    decimal Quantity,
    string? SellUom,
    string? PriceLevelId,
    decimal? CustomPrice,
    string? BatchId,
    string? DiscountTypeId,
    decimal? DiscountPercent,
    decimal? DiscountFixed = null);
