/*
 * Builds receipts from one fixed sale and checks the output of each receipt builder. The ESC/POS
 * builder must begin with the printer init sequence and contain every line the plain-text builder
 * produces, and its cut and drawer commands must follow the options. Plain-text lines must fit the
 * column width. The sales and delivery receipt models are checked for their total rows, styles,
 * peso formatting and local-time dates. Expected dates are built through Local, so the tests hold
 * in any machine time zone.
 */
using System.Globalization;
using System.Text;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Documents;
using Seldarix.Terminal.Core.EscPos;
using Xunit;

namespace Seldarix.Terminal.Core.Tests;

public class ReceiptTests
{
    /// <summary>
    /// Stored as UTC so that Local can convert it into the test machine's own time zone, the same
    /// way the builders display it.
    /// </summary>
    private static readonly DateTime SoldAtUtc = new(2025, 3, 14, 2, 30, 0, DateTimeKind.Utc);

    // 2 x 50.00 + 1 x 23.45 = 123.45, less 12.35 discount = 111.10; 200.00 cash gives 88.90 change.
    private static PosTransaction Sale() => new()
    {
        TransactionNo = "POS-0001",
        TransactedAt = SoldAtUtc,
        Subtotal = 123.45m,
        DiscountAmount = 12.35m,
        DiscountType = new DiscountTypeRef { Name = "Senior 20%", Code = "SC" },
        TotalAmount = 111.10m,
        ChangeGiven = 88.90m,
        Items =
        [
            new() { ProductName = "Rice 5kg", Quantity = 2, Unit = "pc", UnitPrice = 50m, LineTotal = 100m },
            new() { ProductName = "Soy Sauce", Quantity = 1, Unit = "pc", UnitPrice = 23.45m, LineTotal = 23.45m },
        ],
        Payments = [new PosTransactionPayment { Amount = 200m, PaymentMethod = new PaymentMethod { Name = "Cash" } }],
    };

    private static string Local(DateTime utc) =>
        utc.ToLocalTime().ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture);

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void EscPos_StartsWithInit_HoldsEveryLine_CutAndDrawerFollowOptions(bool autoCut, bool openDrawer)
    {
        var opts = new ReceiptOptions { AutoCut = autoCut, OpenDrawer = openDrawer, TagLine = "Fresh daily" };

        byte[] bytes = EscPosReceiptBuilder.Build(Sale(), "Main Branch", "Ana Cruz", opts);

        string raw = Encoding.ASCII.GetString(bytes);
        // The byte stream opens with ESC @, the ESC/POS printer initialise command.
        Assert.Equal(new byte[] { 0x1B, (byte)'@' }, bytes[..2]);
        // Every plain-text line appears verbatim in the raw bytes, so the ESC/POS and plain-text
        // builders agree on the receipt's content.
        foreach (ReceiptLine line in PlainTextReceiptBuilder.Build(Sale(), "Main Branch", "Ana Cruz", opts))
            Assert.Contains(line.Text, raw);
        // GS V 1 is the ESC/POS paper cut. It must be the last three bytes only when AutoCut is
        // on.
        byte[] cut = [0x1D, (byte)'V', 1];
        Assert.Equal(autoCut, bytes[^3..].SequenceEqual(cut));
        // ESC p is the cash-drawer kick, so it appears only when OpenDrawer is set.
        Assert.Equal(openDrawer, raw.Contains("\x1Bp"));
    }

    [Theory]
    [InlineData(32)]
    public void PlainText_FitsColumns_TotalsRightAligned_LocalTime(int cols)
    {
        // A company name longer than 32 characters forces the builder to wrap or trim it to the
        // column width.
        var opts = new ReceiptOptions { Cols = cols, CompanyName = "A Rather Long Company Name Trading Inc." };

        var lines = PlainTextReceiptBuilder.Build(Sale(), "Main Branch", "Ana Cruz", opts);

        // Double-width lines take two columns per character, so at 32 columns they may hold only
        // 16 characters.
        Assert.All(lines, l => Assert.True(l.Text.Length <= (l.Double ? cols / 2 : cols), l.Text));
        ReceiptLine total = Assert.Single(lines, l => l.Text.StartsWith("TOTAL"));
        Assert.True(total.Bold);
        // The TOTAL row is padded to exactly 32 characters, which puts the amount flush right.
        Assert.Equal(cols, total.Text.Length);
        Assert.EndsWith(" 111.10", total.Text);
        Assert.Contains(lines, l => l.Text.StartsWith("Discount (Senior 20%)") && l.Text.EndsWith(" -12.35"));
        Assert.Contains(lines, l => l.Text.StartsWith("Change") && l.Text.EndsWith(" 88.90"));
        Assert.Contains(lines, l => l.Text.EndsWith(Local(SoldAtUtc)));
    }

    [Fact]
    public void SalesReceipt_TotalsStyledAndDateInLocalTime()
    {
        var model = SalesReceiptBuilder.Build(Sale(), "Ana Cruz", new DeliveryReceiptHeader(true, "Shop", ""), null);

        Assert.Equal(Local(SoldAtUtc), model.OrderDate);
        // The total rows appear in this fixed order, with the discount labelled by its type code
        // and the payment by its method name.
        Assert.Equal(
            new[] { "Items", "Subtotal", "Discount (SC)", "TOTAL", "Cash", "Change" },
            model.Totals.Select(t => t.Label));
        var total = model.Totals.Single(t => t.Label == "TOTAL");
        Assert.Equal(("₱111.10", DeliveryReceiptTotalStyle.Grand), (total.Value, total.Style));
        Assert.Equal(DeliveryReceiptTotalStyle.Paid, model.Totals.Single(t => t.Label == "Cash").Style);
    }

    [Fact]
    public void DeliveryReceipt_InvoiceWithReturn_TotalsStylesAndNetAfterEffectiveReturns()
    {
        var invoice = new Invoice
        {
            InvoiceNo = "INV-9", Subtotal = 900m, DiscountAmount = 50m, Total = 850m, AmountPaid = 500m, AmountDue = 350m,
        };
        var items = new List<InvoiceItem>
        {
            new() { Description = "Widget", Quantity = 10, UnitPrice = 100m, DiscountAmount = 100m, LineTotal = 900m },
        };
        DateTime returnedUtc = new(2025, 3, 15, 23, 5, 0, DateTimeKind.Utc);
        var returns = new List<OrderReturnRecord>
        {
            new() { ReturnNo = "RET-1", Status = "completed", TotalReturnValue = 100m, ProcessedAt = returnedUtc,
                Items = [new() { ProductName = "Widget", QuantityReturned = 1, ReturnValue = 100m }] },
            new() { ReturnNo = "RET-2", Status = "rejected", TotalReturnValue = 300m },
        };

        var model = DeliveryReceiptBuilder.Build(new Order { OrderNo = "ORD-9" }, invoice, items, "Juan",
            new DateTime(2025, 3, 14, 10, 0, 0), new DeliveryReceiptHeader(true, "Shop", ""), false, null,
            returns: returns);

        // Subtotal shows the gross 10 × 100 = 1,000, not the invoice's 900. Total Discounts is the
        // 100 line discount plus the 50 additional discount.
        Assert.Equal(
            new[]
            {
             ("Subtotal", "₱1,000.00", DeliveryReceiptTotalStyle.Normal),
             ("Additional Discount", "-₱50.00", DeliveryReceiptTotalStyle.Normal),
             ("Total Discounts", "-₱150.00", DeliveryReceiptTotalStyle.Normal),
             ("Total", "₱850.00", DeliveryReceiptTotalStyle.Grand),
             ("Paid", "₱500.00", DeliveryReceiptTotalStyle.Paid),
             ("Balance Due", "₱350.00", DeliveryReceiptTotalStyle.Balance),
            },
            model.Totals.Select(t => (t.Label, t.Value, t.Style)));
        // Only the completed return RET-1 is listed; the rejected RET-2 and its 300 are ignored.
        var ret = Assert.Single(model.Returns);
        Assert.Equal(("RET-1", Local(returnedUtc)), (ret.ReturnNo, ret.DateText));
        Assert.Equal("-₱100.00", model.ReturnsTotalText);
        // The net is 850 − 100 = 750, counting only the completed return.
        Assert.Equal("₱750.00", model.NetAfterReturnsText);
    }
}
