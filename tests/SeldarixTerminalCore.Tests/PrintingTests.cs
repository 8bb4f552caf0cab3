/*
 * Tests pure printing helpers with in-memory values and no devices. VatBreakdown tests sort
 * invoice lines into VAT bands and split a whole-invoice breakdown across printed pages. The
 * printer tests match a saved printer name against installed ones and pick or migrate a printer
 * profile. A final check pins the billed total used on the paper report.
 */
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Printing;
using Xunit;

namespace Seldarix.Terminal.Core.Tests;

public class PrintingTests
{
    /// <summary>
    /// Passing product: false leaves Product null, which models an invoice line with no product and
    /// so no tax class.
    /// </summary>
    private static InvoiceItem Item(decimal lineTotal, string? taxClass = null, decimal tax = 0, bool product = true) =>
        new() { LineTotal = lineTotal, TaxAmount = tax, Product = product ? new InvoiceItemProduct { TaxClass = taxClass } : null };

    // A taxed line 112 (12 VAT) counts as vatable even when zero-rated; zero-rated 50, exempt 30, untaxed 56 with no product.
    [Theory]
    [InlineData(true, 162, 18)]   // VAT-inclusive store reverse-computes the untaxed line: 50 + 6 VAT
    [InlineData(false, 168, 12)]  // otherwise the untaxed line is vatable as it stands
    public void VatBreakdown_SortsLinesIntoBands(bool vatInclusive, double vatable, double vat)
    {
        // Total 248 is the four line totals 112 + 50 + 30 + 56. The discount of 5 is reported
        // separately and is not subtracted from the total.
        var invoice = new Invoice
        {
            Total = 248, DiscountAmount = 5,
            Items = [Item(112, "zero_rated", tax: 12), Item(50, "zero_rated"), Item(30, "vat_exempt"), Item(56, product: false)],
        };

        var r = VatBreakdown.Derive(invoice, vatInclusive);

        Assert.Equal(((decimal)vatable, (decimal)vat, 50m, 30m), (r.VatableSales, r.Vat, r.ZeroRated, r.VatExempt));
        // Total due stays 248, and net of VAT is the total minus VAT; for example 248 − 18 = 230
        // in the VAT-inclusive case.
        Assert.Equal((248m, (decimal)vat, 248m - (decimal)vat, 5m, 248m), (r.TotalSales, r.LessVat, r.NetOfVat, r.LessDiscount, r.TotalDue));
    }

    [Theory]
    [InlineData(7, true, 0, 7, 0)]      // the invoice's own tax stands, vatable stays 0
    [InlineData(0, true, 100, 12, 0)]   // no tax on a VAT-inclusive store: whole-amount derivation
    [InlineData(0, false, 0, 0, 112)]   // no tax otherwise: all exempt
    public void VatBreakdown_WithoutItems_UsesInvoiceFigures(double taxAmount, bool vatInclusive, double vatable, double vat, double exempt)
    {
        // In the VAT-inclusive, no-tax case, 112 / 1.12 gives 100 vatable and 12 VAT, so net of
        // VAT is 112 − 12 = 100.
        var r = VatBreakdown.Derive(new Invoice { Total = 112, TaxAmount = (decimal)taxAmount }, vatInclusive);

        Assert.Equal(((decimal)vatable, (decimal)vat, (decimal)exempt, 112m - (decimal)vat), (r.VatableSales, r.Vat, r.VatExempt, r.NetOfVat));
    }

    [Fact]
    public void VatSplitByPages_WeightsByPageTotals_LastPageTakesRemainder()
    {
        var whole = new VatBreakdownResult(90m, 10m, 0m, 0m, 100m, 10m, 90m, 0m, 3m, 100m);

        // Ten VAT over three equal pages gives 3.33 on each page, and the last page takes the
        // remainder 10 − 6.66 = 3.34, so the page figures still add up to the whole.
        var equal = VatBreakdown.SplitByPages(whole, [20m, 20m, 20m]);
        Assert.Equal(new[] { 3.33m, 3.33m, 3.34m }, equal.Select(p => p.Vat));
        Assert.Equal(100m, equal.Sum(p => p.TotalDue));
        // No page carries LessWht, even though the whole breakdown was built with a value in that
        // position.
        Assert.All(equal, p => Assert.Null(p.LessWht));

        // Page totals 30 and 10 weight VAT 3:1, giving 7.5 and 2.5.
        Assert.Equal(new[] { 7.5m, 2.5m }, VatBreakdown.SplitByPages(whole, [30m, 10m]).Select(p => p.Vat));
        // When the page totals sum to zero, the VAT is split evenly, 5 and 5.
        Assert.Equal(new[] { 5m, 5m }, VatBreakdown.SplitByPages(whole, [10m, -10m]).Select(p => p.Vat));
        // A single page gets the original breakdown instance back, not a copy.
        Assert.Same(whole, Assert.Single(VatBreakdown.SplitByPages(whole, [40m])));
    }

    [Theory]
    [InlineData(@"\\srv\Receipt", @"\\SRV\RECEIPT|Kitchen", @"\\SRV\RECEIPT")]        // exact, any case
    [InlineData(@"\\OLD\Receipt", @"\\NEW\Receipt|Kitchen", @"\\NEW\Receipt")]        // same share, new host
    [InlineData(@"\\OLD\Receipt", @"receipt|Kitchen", "receipt")]                      // local queue of that name
    [InlineData(@"\\OLD\Receipt", @"\\NEW\Receipt|Receipt", null)]                    // ambiguous: no guess
    [InlineData(@"\\host\", @"\\other\", null)]                                        // trailing backslash compares whole
    [InlineData(" ", "Kitchen", null)]
    public void PrinterName_ExactElseUnambiguousShareSegment(string saved, string installed, string? expected)
        => Assert.Equal(expected, PrinterNameResolver.Resolve(saved, installed.Split('|')));

    /// <summary>
    /// PrinterSelection resolves a picked profile id among the profiles and migrates a single
    /// legacy printer name into a profile.
    /// </summary>
    [Fact]
    public void PrinterSelection_PickedIdElseLonePrinter_MigratesLegacyNameOnce()
    {
        PrinterProfile a = new() { Label = "A" }, b = new() { Label = "B" };
        Assert.Same(b, PrinterSelection.Resolve([a, b], b.Id));
        // With one profile, a stale id still resolves to that profile; with two profiles, a stale
        // id resolves to nothing.
        Assert.Same(a, PrinterSelection.Resolve([a], "stale"));
        Assert.Null(PrinterSelection.Resolve([a, b], "stale"));
        Assert.Null(PrinterSelection.Resolve(null, a.Id));

        var printers = new List<PrinterProfile>();
        // A blank legacy name creates no profile and returns null.
        Assert.Null(PrinterSelection.Migrate(printers, "  ", "58mm"));
        // The migrated profile uses the name as both label and Windows printer. The legacy "A4"
        // setting becomes the 80mm paper width.
        var id = PrinterSelection.Migrate(printers, "EPSON TM", "A4");
        var migrated = Assert.Single(printers);
        Assert.Equal((id, "EPSON TM", "EPSON TM", "80mm"), (migrated.Id, migrated.Label, migrated.WindowsPrinter, migrated.PaperWidth));
        // Migration runs only while the list is empty, so a second call returns null and adds
        // nothing.
        Assert.Null(PrinterSelection.Migrate(printers, "Other", "58mm"));
        Assert.Single(printers);
        var narrow = new List<PrinterProfile>();
        PrinterSelection.Migrate(narrow, "P", "58mm");
        Assert.Equal("58mm", narrow.Single().PaperWidth);
    }

    /// <summary>
    /// Billed total is 100 + 50 = 150; the 30 in AR payments is not added.
    /// </summary>
    [Fact]
    public void PaperReport_BilledTotalIsPosPlusInvoiced_NotArPayments()
        => Assert.Equal(150m, new HistoryReport { PosSales = 100, TotalInvoiced = 50, ArPayments = 30 }.BilledTotal);
}
