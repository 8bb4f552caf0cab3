using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.Printing;

/// <summary>
/// Derived VAT split for an invoice. All amounts are 2dp.
/// </summary>
public record VatBreakdownResult(
    decimal VatableSales,
    decimal Vat,
    decimal ZeroRated,
    decimal VatExempt,
    decimal TotalSales,
    decimal LessVat,
    decimal NetOfVat,
    decimal LessDiscount,
    decimal? LessWht,
    decimal TotalDue);

/// <summary>
/// Derives the VAT band breakdown from an invoice's line items, and splits one aggregate
/// across print pages. This is print-only logic.
/// </summary>
public static class VatBreakdown
{
    // 12% VAT expressed as a multiplier (1 + 12/100).
    private static readonly decimal VatMultiplier = 1.12m;

    /// <summary>
    /// Derives the VAT band split of an invoice from its line items.
    /// </summary>
    public static VatBreakdownResult Derive(Invoice invoice, bool vatInclusive = false)
    {
        var totalSales = invoice.Total;

        if (invoice.Items.Count == 0)
        {
            // No line items — trust the invoice's own figures.
            // If its TaxAmount is 0 entirely, the receipt is exempt sales.
            var taxAmt = invoice.TaxAmount;
            decimal vatable = 0m, vat, zeroRated = 0m, vatExempt = 0m;
            // Any non-zero invoice TaxAmount is used as it stands, and vatable sales then stay 0.
            if (taxAmt == 0m && vatInclusive)
            {
                // Fallback only: a whole-amount derivation. Prefer Derive(invoice) with real items.
                vatable = R2(totalSales / VatMultiplier);
                taxAmt = R2(totalSales - vatable);
            }
            else if (taxAmt == 0m)
            {
                // Everything counts as exempt when the store is not VAT-inclusive and no tax is
                // recorded.
                vatExempt = totalSales;
            }
            vat = taxAmt;

            // TotalDue is the invoice total, and the discount is only reported, not subtracted
            // here.
            return new VatBreakdownResult(
                VatableSales: vatable, Vat: vat, ZeroRated: zeroRated, VatExempt: vatExempt,
                TotalSales: totalSales, LessVat: vat, NetOfVat: R2(totalSales - vat),
                LessDiscount: invoice.DiscountAmount, LessWht: null, TotalDue: totalSales);
        }

        decimal vatSum = 0m, vatableSum = 0m, zeroRatedSum = 0m, exemptSum = 0m;

        foreach (var item in invoice.Items)
        {
            var lineTotal = item.LineTotal;
            // A line with no product counts as vatable.
            var taxClass = item.Product?.TaxClass ?? "vatable";
            var taxAmt = item.TaxAmount;

            // A positive line tax puts the full LineTotal into vatable sales, even when the
            // product is zero-rated or exempt.
            if (taxAmt > 0m)
            {
                // Explicit non-zero line tax amount wins.
                vatableSum += lineTotal;
                vatSum += taxAmt;
            }
            else if (taxClass == "zero_rated")
            {
                zeroRatedSum += lineTotal;
            }
            else if (taxClass == "vat_exempt")
            {
                exemptSum += lineTotal;
            }
            else if (vatInclusive)
            {
                // VAT-inclusive store: reverse-compute.
                var vatablePart = R2(lineTotal / VatMultiplier);
                vatableSum += vatablePart;
                vatSum += R2(lineTotal - vatablePart);
            }
            else
            {
                // Default: treat as vatable amount.
                vatableSum += lineTotal;
            }
        }

        // The totals are rounded only after every line has been added.
        vatSum = R2(vatSum);
        vatableSum = R2(vatableSum);
        zeroRatedSum = R2(zeroRatedSum);
        exemptSum = R2(exemptSum);

        return new VatBreakdownResult(
            VatableSales: vatableSum, Vat: vatSum, ZeroRated: zeroRatedSum, VatExempt: exemptSum,
            TotalSales: totalSales, LessVat: vatSum, NetOfVat: R2(totalSales - vatSum),
            LessDiscount: invoice.DiscountAmount, LessWht: null, TotalDue: totalSales);
    }

    /// <summary>
    /// Splits an aggregate uniformly across print pages by weighting on each page's line total.
    /// The FINAL page absorbs the rounding remainder so the per-page values re-add EXACTLY to the
    /// whole.
    /// </summary>
    public static IReadOnlyList<VatBreakdownResult> SplitByPages(
        VatBreakdownResult whole, IReadOnlyList<decimal> pageLineTotals)
    {
        var n = pageLineTotals.Count;
        // A single page, or none, gets the whole breakdown unchanged.
        if (n <= 1) return [whole];

        var totalItems = pageLineTotals.Sum();
        var results = new VatBreakdownResult[n];

        decimal sVatable = 0m, sVat = 0m, sZero = 0m, sExempt = 0m;
        decimal sTotalSales = 0m, sLessVat = 0m, sNetOfVat = 0m, sLessDisc = 0m, sTotalDue = 0m;

        for (int i = 0; i < n; i++)
        {
            bool isLast = i == n - 1;
            // A zero total, such as empty pages or credits that cancel out, would divide by zero,
            // so the pages then share equally.
            var weight = totalItems != 0m ? pageLineTotals[i] / totalItems : 1m / n;

            // Only the last page takes the whole minus what earlier pages took, so each field's
            // pages add back exactly to the whole. For example, VAT 10.00 over equal pages of
            // three gives 3.33, 3.33, 3.34.
            decimal Take(decimal wholeVal, decimal runningSum) =>
                isLast ? wholeVal - runningSum : R2(wholeVal * weight);

            var vatable = Take(whole.VatableSales, sVatable);
            var vat = Take(whole.Vat, sVat);
            var zero = Take(whole.ZeroRated, sZero);
            var exempt = Take(whole.VatExempt, sExempt);
            var totalSales = Take(whole.TotalSales, sTotalSales);
            var lessVat = Take(whole.LessVat, sLessVat);
            var netOfVat = Take(whole.NetOfVat, sNetOfVat);
            var lessDisc = Take(whole.LessDiscount, sLessDisc);
            var totalDue = Take(whole.TotalDue, sTotalDue);

            sVatable += vatable; sVat += vat; sZero += zero; sExempt += exempt;
            sTotalSales += totalSales; sLessVat += lessVat; sNetOfVat += netOfVat;
            sLessDisc += lessDisc; sTotalDue += totalDue;

            // LessWht is set to null on every page, even when the whole carries a value.
            results[i] = whole with
            {
                VatableSales = vatable, Vat = vat, ZeroRated = zero, VatExempt = exempt,
                TotalSales = totalSales, LessVat = lessVat, NetOfVat = netOfVat,
                LessDiscount = lessDisc, LessWht = null, TotalDue = totalDue
            };
        }

        return results;
    }

    /// <summary>
    /// AwayFromZero rounds a half cent up, so 0.005 becomes 0.01, where the default banker's
    /// rounding would give 0.00.
    /// </summary>
    private static decimal R2(decimal n) =>
        Math.Round(n, 2, MidpointRounding.AwayFromZero);
}
