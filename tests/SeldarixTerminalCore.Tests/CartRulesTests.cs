/*
 * Pins down the terminal's pure cart and pricing rules using fixed inputs and hand-worked expected
 * values, with no server or storage involved. Most tests call static helpers directly. A few build
 * a small in-memory catalog of products, variants, batches and price tiers, then check how cart
 * lines are matched against it. The expected numbers in each assertion are worked examples of the
 * rounding, capping, ordering and matching rules the helpers keep.
 */
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Cart;
using Xunit;

namespace Seldarix.Terminal.Core.Tests;

public class CartRulesTests
{
    /// <summary>
    /// Builds a price tier with only the fields that tier selection and rescaling read; the name
    /// defaults to empty.
    /// </summary>
    private static PosPriceTier Tier(string? id, decimal price, bool isDefault = false, string name = "") =>
        new() { PriceLevelId = id, Price = price, IsDefault = isDefault, Name = name };

    [Fact]
    public void CartMath_CapsQty_FloorsPacks_RescalesDiscount_KeepsBatchAndUnitLinesApart()
    {
        // CapQty clamps to the range from zero to the cap: 8 against 5 gives 5, -2 gives 0, and a
        // null cap leaves 8 unchanged.
        Assert.Equal((5m, 0m, 8m), (CartMath.CapQty(8, 5), CartMath.CapQty(-2, 5), CartMath.CapQty(8, null)));
        // PackCeiling gives whole packs: 25 units at 12 per pack floors to 2. A zero pack size
        // returns 25 unchanged, and a null quantity gives null.
        Assert.Equal(2m, CartMath.PackCeiling(25, 12));
        Assert.Equal(25m, CartMath.PackCeiling(25, 0));
        Assert.Null(CartMath.PackCeiling(null, 12));

        // RescaleDiscount keeps the discount's share of the old total, so 10 of 100 becomes 15 of
        // 150. The result is capped at the new total (120 on 50 gives 50) and floored at zero.
        // With an old total of zero there is no share, so the discount is only capped: 5 stays 5,
        // and 30 becomes 20.
        Assert.Equal(15.00m, CartMath.RescaleDiscount(10, 100, 150));
        Assert.Equal(50m, CartMath.RescaleDiscount(120, 100, 50));
        Assert.Equal(0m, CartMath.RescaleDiscount(-5, 100, 150));
        Assert.Equal((5m, 20m), (CartMath.RescaleDiscount(5, 0, 20), CartMath.RescaleDiscount(30, 0, 20)));

        var line = new CartLine { ProductId = "p1", VariantId = "v1", BatchId = "b1", SellUom = "pack" };
        // Lines merge only when product, variant, batch and selling unit all match; a different
        // batch or unit starts a new line.
        Assert.True(CartMath.IsSameLine(line, "p1", "v1", "b1", "pack"));
        Assert.False(CartMath.IsSameLine(line, "p1", "v1", "b2", "pack"));
        Assert.False(CartMath.IsSameLine(line, "p1", "v1", "b1", "base"));
    }

    [Fact]
    public void CartLine_TotalFlooredAtZero_PackDrawsBaseUnits_ClearDiscountDropsEveryField()
    {
        var discounted = new CartLine { Qty = 2, UnitPrice = 10, DiscountAmount = 5 };
        var overDiscounted = new CartLine { Qty = 1, UnitPrice = 3, DiscountAmount = 10 };
        // LineTotal is quantity times price less the discount, floored at zero. Here 2 x 10 - 5 =
        // 15, while 3 - 10 gives 0 rather than -7, so the subtotal is 15 and not 8.
        Assert.Equal((15m, 0m), (discounted.LineTotal, overDiscounted.LineTotal));
        Assert.Equal(15m, CartMath.Subtotal([discounted, overDiscounted]));

        // A pack line draws quantity x pack size base units (3 x 12 = 36); a base-unit line draws
        // just its quantity.
        Assert.Equal(36m, new CartLine { SellUom = "pack", Qty = 3, PackSize = 12 }.BaseQuantity);
        Assert.Equal(3m, new CartLine { SellUom = "base", Qty = 3, PackSize = 12 }.BaseQuantity);

        var line = new CartLine { DiscountAmount = 4, DiscountTypeId = "d", DiscountCode = "SC", DiscountName = "Senior",
            DiscountIdNumber = "ID-1", DiscountPercent = 20 };
        // ClearDiscount sets the amount to zero and every other discount field to null.
        line.ClearDiscount();
        Assert.Equal((0m, null, null, null, null, (decimal?)null),
            (line.DiscountAmount, line.DiscountTypeId, line.DiscountCode, line.DiscountName, line.DiscountIdNumber, line.DiscountPercent));
    }

    /// <summary>
    /// Each row gives the discount type, its value, the VAT exemption flag, the subtotal, whether
    /// prices include VAT, and the expected discount. A null type yields zero, and so does a zero
    /// subtotal. For the 10 percent row, 25.055 comes out as 25.06.
    /// </summary>
    [Theory]
    [InlineData(null, 10, false, 100, true, 0)]
    [InlineData("percentage", 10, false, 0, true, 0)]
    [InlineData("fixed", 20, true, 112, true, 32.00)]     // SC/PWD: base 100 x 20% + VAT 12
    [InlineData("fixed", 20, true, 112, false, 22.40)]    // SC/PWD on non-VAT-inclusive: plain 20%
    [InlineData("percentage", 10, false, 250.55, true, 25.06)]
    [InlineData("fixed", 50, false, 30, true, 30)]        // fixed peso never exceeds the subtotal
    public void DiscountPreview_FollowsVatExemptPercentAndFixedRules(
        string? type, double value, bool exempt, double subtotal, bool vatInclusive, double expected)
    {
        var info = type is null ? null : new DiscountTypeInfo { Type = type, Value = (decimal)value, RequiresVatExemption = exempt };
        Assert.Equal((decimal)expected, DiscountMath.ComputePreview(info, (decimal)subtotal, vatInclusive));
    }

    [Fact]
    public void PackPricing_ConvertsBetweenBasesRoundedAwayFromZero_AndRescalesTiers()
    {
        // Convert rescales a price between pack sizes: 10 per unit is 120 per pack of 12, and 125
        // per pack of 12 is 10.4166… per unit, shown as 10.42. A zero source size returns the
        // price unchanged, and the midpoint 10.005 rounds up to 10.01.
        Assert.Equal(120m, PackPricing.Convert(10, 1, 12));
        Assert.Equal(10.42m, PackPricing.Convert(125, 12, 1));
        Assert.Equal(7m, PackPricing.Convert(7, 0, 12));
        Assert.Equal(10.01m, PackPricing.Convert(10.005m, 1, 1));

        // RescaleAll multiplies each tier's price by the pack size (1.2345 x 12 = 14.814, giving
        // 14.81) and keeps its id, name and default flag.
        var pack = Assert.Single(PackPricing.RescaleAll([Tier("lvl", 1.2345m, true, "Retail")], 12));
        Assert.Equal(("lvl", "Retail", true, 14.81m), (pack.PriceLevelId, pack.Name, pack.IsDefault, pack.Price));
    }

    [Fact]
    public void PriceTierSelection_CustomerThenChannelThenFlaggedThenFirst()
    {
        // The blank tier has an empty id. The second argument outranks the third, which outranks
        // the default flag, which outranks list order.
        PosPriceTier blank = Tier("", 1), a = Tier("a", 2), b = Tier("b", 3, isDefault: true), c = Tier("c", 4);
        var tiers = new[] { blank, a, b, c };

        Assert.Same(c, PriceTierSelection.Default(tiers, "c", "a"));
        // A customer level that matches no tier falls through to the channel level, so "gone"
        // yields a.
        Assert.Same(a, PriceTierSelection.Default(tiers, "gone", "a"));
        // With an empty customer level and a missing channel level, the default-flagged tier b
        // wins; in a list with no flag and no levels, the first tier wins.
        Assert.Same(b, PriceTierSelection.Default(tiers, "", "gone"));
        Assert.Same(a, PriceTierSelection.Default([a, c], null));
        Assert.Null(PriceTierSelection.Default([], "a", "b"));
    }

    /// <summary>
    /// Columns are custom price, has a tier, tier is default, order channel, and the expected
    /// recorded level id.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, false, null)]     // custom price records nothing
    [InlineData(false, false, false, true, null)]   // no tier
    [InlineData(false, true, true, false, null)]    // counter sale at the default rung
    [InlineData(false, true, false, false, "lvl")]  // explicit non-default pick
    [InlineData(false, true, true, true, "lvl")]    // order channel records even the default rung
    public void LinePriceLevel_RecordsOnlyMeaningfulRungs(bool custom, bool hasTier, bool isDefault, bool orderChannel, string? expected)
    {
        var tier = hasTier ? Tier("lvl", 10, isDefault) : null;
        // For records the tier id only when it carries information. It records nothing for a
        // custom price or when there is no tier, and records the default tier only on the order
        // channel.
        Assert.Equal(expected, LinePriceLevel.For(tier, custom, orderChannel));
    }

    [Fact]
    public void ManualPrice_OnlineWithPermission_TierTextWins_CustomMustParseAndBePositive()
    {
        // Manual price entry needs both the permission and a live connection.
        Assert.True(PriceOverrideRules.IsAvailable(hasPermission: true, isOffline: false));
        Assert.False(PriceOverrideRules.IsAvailable(hasPermission: true, isOffline: true));
        Assert.False(PriceOverrideRules.IsAvailable(hasPermission: false, isOffline: false));
        // ParsePrice accepts thousands separators, but any stray character makes the whole entry
        // null rather than a partial number.
        Assert.Equal(1234.5m, PriceOverrideRules.ParsePrice("1,234.50"));
        Assert.Null(PriceOverrideRules.ParsePrice("12,5x"));

        var wholesale = new PosPriceTier { PriceLevelId = "w", Code = "WHOLESALE", Price = 12.5m };
        var unlabelled = new PosPriceTier { PriceLevelId = "u", Price = 9m };
        PosPriceTier[] tiers = [wholesale, unlabelled];
        // Text that starts with a tier's price picks that tier, even when padded with spaces and
        // followed by a label.
        Assert.Same(wholesale, PriceEntryResolver.Resolve(" 12.50 — wholesale ", tiers, allowCustom: false).Tier);
        // When the typed price equals a tier's price, the tier wins and no custom price is set,
        // even though custom prices are allowed.
        var byText = PriceEntryResolver.Resolve("9.00", tiers, allowCustom: true);
        Assert.Equal((unlabelled, (decimal?)null), (byText.Tier, byText.CustomPrice));
        // An unmatched price with custom prices disallowed, empty input, and a custom price that
        // is not positive each produce their own message.
        Assert.Equal("Pick a price tier", PriceEntryResolver.Resolve("15", tiers, allowCustom: false).Error);
        Assert.Equal("Enter a price or pick a tier", PriceEntryResolver.Resolve(null, tiers, allowCustom: true).Error);
        Assert.Equal("Custom price must be more than zero", PriceEntryResolver.Resolve("0", tiers, allowCustom: true).Error);
        // A valid custom price is trimmed and parsed, and carries no tier.
        var custom = PriceEntryResolver.Resolve(" 15.75 ", tiers, allowCustom: true);
        Assert.Equal((true, (PosPriceTier?)null, (decimal?)15.75m), (custom.IsValid, custom.Tier, custom.CustomPrice));
    }

    [Fact]
    public void BatchOverride_NeedsPermissionOnlineAndTracking_ComparesLotCaselessAndExpiryByDay()
    {
        // Arguments are permission, offline and batch tracking; each false case removes exactly
        // one of the three conditions.
        Assert.True(BatchOverrideRules.IsAvailable(true, false, true));
        Assert.False(BatchOverrideRules.IsAvailable(true, true, true));
        Assert.False(BatchOverrideRules.IsAvailable(true, false, false));
        Assert.False(BatchOverrideRules.IsAvailable(false, false, true));

        var batch = new PosBatch { LotNumber = "L7", ExpiryDate = new DateTime(2026, 5, 1) };
        // IsChanged trims the lot and ignores its case, and compares expiry by calendar day only,
        // so a time of day is not a change. A blank lot and no expiry on an empty batch count as
        // unchanged.
        Assert.False(BatchOverrideRules.IsChanged(batch, " l7 ", new DateTime(2026, 5, 1, 15, 30, 0)));
        Assert.True(BatchOverrideRules.IsChanged(batch, "L8", new DateTime(2026, 5, 1)));
        Assert.True(BatchOverrideRules.IsChanged(batch, "L7", new DateTime(2026, 5, 2)));
        Assert.False(BatchOverrideRules.IsChanged(new PosBatch(), "  ", null));

        // Validate rejects an expiry paired with a blank lot; a lot with an expiry, or neither
        // field, passes.
        Assert.Equal("Enter a lot number for this expiry date", BatchOverrideRules.Validate(" ", DateTime.Today));
        Assert.Null(BatchOverrideRules.Validate("L7", DateTime.Today));
        Assert.Null(BatchOverrideRules.Validate(null, null));
    }

    [Fact]
    public void DiscountId_KeepsAsciiLettersDigitsHyphens_CappedAt100()
    {
        // Sanitize drops spaces, non-ASCII letters and symbols, keeping ASCII letters, digits and
        // hyphens. It truncates at 100 characters and maps null to an empty string.
        Assert.Equal("ab-12Z", DiscountIdRules.Sanitize("ab-12 ñ#Z"));
        Assert.Equal(100, DiscountIdRules.Sanitize(new string('9', 150)).Length);
        Assert.Equal("", DiscountIdRules.Sanitize(null));
    }

    [Fact]
    public void Scanning_ExactBarcodeOnProductOrVariant_SearchNeedsEveryWordOnOneLevel()
    {
        var catalog = new List<PosProduct>
        {
            new() { Id = "p1", Name = "Paracetamol", Sku = "PARA-500", Barcode = "ABC123",
                Variants = [new() { Id = "v1", Name = "Syrup 60ml", Barcode = "VAR999" }] },
        };
        // An exact match trims and ignores case, and checks both product and variant barcodes. A
        // prefix is not a match, and blank input never matches.
        Assert.True(BarcodeMatch.IsExact(" abc123 ", catalog));
        Assert.True(BarcodeMatch.IsExact("var999", catalog));
        Assert.False(BarcodeMatch.IsExact("ABC12", catalog));
        Assert.False(BarcodeMatch.IsExact("   ", catalog));

        var p1 = catalog[0];
        // Tokenize lowercases its input and splits on any whitespace, dropping empty pieces.
        Assert.Equal(new[] { "para", "500" }, CatalogSearch.Tokenize("  para \t 500 "));
        // Every token must match on a single level, either the product's own fields or one
        // variant's. "para syrup" mixes the product name with a variant name, so it fails, and no
        // tokens match nothing.
        Assert.True(CatalogSearch.Matches(p1, CatalogSearch.Tokenize("para 500")));
        Assert.True(CatalogSearch.Matches(p1, CatalogSearch.Tokenize("SYRUP 60")));
        Assert.False(CatalogSearch.Matches(p1, CatalogSearch.Tokenize("para syrup")));
        Assert.False(CatalogSearch.Matches(p1, CatalogSearch.Tokenize("  ")));
    }

    /// <summary>
    /// Columns are has customer, pays cash, expected POS route, and expected customer requirement.
    /// Only a walk-in paying cash takes the POS route; every other sale is an order, and a walk-in
    /// paying another way must pick a customer first.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, false)]   // walk-in cash: POS route
    [InlineData(true, true, false, false)]   // customer: order route
    [InlineData(false, false, false, true)]  // walk-in paying by card: order route, needs a customer
    public void SaleRouting_WalkInCashIsPos_ElseOrderWithCustomer(bool hasCustomer, bool cash, bool pos, bool needsCustomer)
    {
        Assert.Equal(pos, SaleRouting.IsPosRoute(hasCustomer, cash));
        Assert.Equal(!pos, SaleRouting.IsOrderRoute(hasCustomer, cash));
        Assert.Equal(needsCustomer, SaleRouting.NeedsCustomer(hasCustomer, cash));
    }

    [Fact]
    public void StaleCatalog_ReportsVanishedProductsOnce_AndClearsOnlyGoneBatches()
    {
        var catalog = new List<PosProduct>
        {
            new() { Id = "p1", PoolBatchId = "pool", Batches = [new() { Id = "b1" }] },
            new() { Id = "p2", Batches = [new() { Id = "pb" }], Variants = [new() { Id = "v1", Batches = [new() { Id = "vb" }] }] },
        };
        // Tuples are product, variant and batch ids taken from cart lines. For p1, "b1" and the
        // pool batch exist, while "old" is gone and listed once despite appearing twice. Under
        // variant v1, "vb" exists but "pb" belongs to the product, not the variant, so it is
        // cleared. The unknown variant reports its product p2, and p9 is reported once.
        var result = StaleCatalogCheck.Classify(new[]
        {
            ("p1", "", "b1"), ("p1", "", "pool"), ("p1", "", "old"), ("p1", "", "old"),
            ("p2", "v1", "vb"), ("p2", "v1", "pb"), ("p2", "gone", ""), ("p9", "", "x"), ("p9", "", ""),
        }, catalog);

        Assert.Equal(new[] { "p2", "p9" }, result.MissingProductIds);
        Assert.Equal(new[] { "old", "pb" }, result.BatchIdsToClear);
        // CanRetry is false once any product is missing; when only batches are stale, the cart can
        // be retried after clearing them.
        Assert.False(result.CanRetry);
        Assert.True(StaleCatalogCheck.Classify(new[] { ("p1", "", "old") }, catalog).CanRetry);
    }

    [Fact]
    public void PriceDrift_ComparesEachLineWithItsOwnRung_PackTimesSize_OverridesNeverStale()
    {
        var catalog = new List<PosProduct>
        {
            new() { Id = "p1", Price = 99, PriceTiers = [Tier("retail", 10, true), Tier("whole", 8)] },
            new() { Id = "p2", Price = 5, Variants = [new() { Id = "v1", Price = 7 }] },
        };
        CartLine Line(string product, decimal unit, string? level = null, string? variant = null) =>
            new() { ProductId = product, UnitPrice = unit, PriceLevelId = level, VariantId = variant };

        // All of these lines hold current prices. A line with no level compares with the default
        // tier's 10, not the product's 99. The p2 line with no variant uses its price of 5, and
        // the pack line compares with 8 x 12 = 96. The override on a missing product is never
        // stale.
        var fresh = new[]
        {
            Line("p1", 10), Line("p1", 8, "whole"), Line("p2", 7, variant: "v1"), Line("p2", 5),
            new CartLine { ProductId = "p1", UnitPrice = 96, PriceLevelId = "whole", SellUom = "pack", PackSize = 12 },
            new CartLine { ProductId = "gone", UnitPrice = 1, IsPriceOverride = true },
        };
        Assert.Empty(PriceDriftCheck.StaleLines(fresh, catalog));

        // In order, these lines are one cent off, on an unknown price level, on an unknown
        // variant, and on a product that is not in the catalog.
        var stale = new[] { Line("p1", 10.01m), Line("p1", 8, "vip"), Line("p2", 7, variant: "v9"), Line("gone", 1) };
        Assert.Equal(stale, PriceDriftCheck.StaleLines(stale, catalog));
    }

    /// <summary>
    /// Columns are code, name and expected label. A code of six characters or fewer with no
    /// underscore or inner space becomes the label in upper case. Otherwise the label is the name's
    /// first word cut to 12 characters, and if both are blank it is "Discount".
    /// </summary>
    [Theory]
    [InlineData("sc", "Senior Citizen", "SC")]
    [InlineData("SC_1", "Senior Citizen", "Senior")]          // underscore: not a chip code
    [InlineData("PROMO25", "DepEd Promo", "DepEd")]           // longer than 6
    [InlineData("P W", "Disability", "Disability")]           // whitespace inside
    [InlineData(null, "Supercalifragilistic deal", "Supercalifra")]
    [InlineData(" ", "  ", "Discount")]
    public void DiscountChipLabel_CodeWhenShort_ElseFirstWordCut(string? code, string name, string expected)
        => Assert.Equal(expected, new PosDiscountType { Code = code, Name = name }.ShortLabel());

    [Fact]
    public void DiscountsForScope_ActiveInScopeBySortOrder_ApprovalTypesHiddenOffline()
    {
        // IsActive is left at its default except on "inactive", and the item-scope type is
        // excluded by scope.
        var types = new List<PosDiscountType>
        {
            new() { Id = "late", AppliesTo = "transaction", SortOrder = 2 },
            new() { Id = "approval", AppliesTo = "transaction", SortOrder = 1, RequiresApproval = true },
            new() { Id = "inactive", AppliesTo = "transaction", IsActive = false },
            new() { Id = "item", AppliesTo = "item" },
        };
        // ForScope keeps active types whose AppliesTo matches and orders them by SortOrder;
        // offline, it also hides types that require approval.
        Assert.Equal(new[] { "approval", "late" }, types.ForScope("transaction").Select(t => t.Id));
        Assert.Equal(new[] { "late" }, types.ForScope("transaction", isOffline: true).Select(t => t.Id));
    }
}
