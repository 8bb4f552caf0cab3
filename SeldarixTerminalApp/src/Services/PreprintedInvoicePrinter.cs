using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Printing;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.Services;

/// <summary>
/// Each Print builds its own PrintDocument, so the only shared state is the settings service read
/// at call time.
/// </summary>
public class PreprintedInvoicePrinter : IPreprintedInvoicePrinter
{
    private readonly ISettingsService _settings;
    public PreprintedInvoicePrinter(ISettingsService settings) => _settings = settings;

    // Page = physical form, 250mm wide and 309mm long.
    private const float PageWidthMm = 250f, PageHeightMm = 309f;
    // 9pt monospace.
    private const float FontPt = 9f;
    /// <summary>
    /// Table band in mm from the form's top edge; rows are counted from TableTop and must stay
    /// inside TableBottom.
    /// </summary>
    private const float TableTop = 79.6f, TableBottom = 239.6f;
    /// <summary>
    /// 160mm of table divided by 6.4mm rows gives exactly 25 rows per page.
    /// </summary>
    private const float RowHeight = 6.4f;
    private const float TotalsLeftX = 100f, TotalsLeftW = 36f;
    private const float TotalsRightX = 162f, TotalsRightW = 34f;
    /// <summary>
    /// Column X and width are in mm; the keys must match the ones ItemRow fills, or the lookup
    /// throws.
    /// </summary>
    private static readonly (string Key, float X, float W, StringAlignment Align)[] TableCols =
    {
        ("description", 16f, 76f, StringAlignment.Near),
        ("lotNo", 94f, 14f, StringAlignment.Near),
        ("expiry", 109f, 22f, StringAlignment.Near),
        ("quantity", 133f, 15f, StringAlignment.Center),
        ("unitPrice", 148f, 15f, StringAlignment.Far),
        ("amount", 165f, 36f, StringAlignment.Far),
    };

    // Header fields: X, Y and width in mm on the form.
    private static readonly (float X, float Y, float W) HeaderDate = (175f, 30f, 60f);
    private static readonly (float X, float Y, float W) HeaderCustomer = (48f, 44f, 150f);
    private static readonly (float X, float Y, float W) HeaderTin = (48f, 53f, 150f);
    private static readonly (float X, float Y, float W) HeaderAddress = (48f, 60.5f, 185f);

    // Rows a page holds, from the table's definitions (25).
    private static int RowsPerPage => (int)Math.Floor((TableBottom - TableTop) / RowHeight);

    /// <summary>
    /// Uses the same Paginate as Print, so the count matches the sheets a full print produces.
    /// </summary>
    public int CountPages(Invoice invoice) => Paginate(invoice.Items).Count;

    public PaperSelection Print(Invoice invoice, bool calibration = false, IReadOnlyList<int>? pageIndices = null)
    {
        var s = _settings.Settings;
        // The invoice form has its own printer (the BIR stock is chosen on the Orders screen); fall back to the shared printer for installs that predate it.
        var printerName = string.IsNullOrWhiteSpace(s.FormPrinterName) ? s.PrinterName : s.FormPrinterName!;
        if (string.IsNullOrWhiteSpace(printerName))
        {
            throw new InvalidOperationException("No invoice form printer configured. Pick one in the Orders screen.");
        }
        // An invoice with no items still yields one empty page, so the header and totals always
        // print.
        var paginated = Paginate(invoice.Items);
        // Columns derive from the whole invoice and split by page, so the page sums add up to the invoice total.
        var totals = VatBreakdown.Derive(invoice, s.InvoicePreprintVatInclusive);
        // One amount per page, in page order; pageBreakdowns is indexed by the same page number as
        // paginated.
        var pageBreakdowns = VatBreakdown.SplitByPages(totals,
            paginated.Select(p => p.Sum(i => i.LineTotal)).ToList());
        // Out-of-range and duplicate indices vanish, then the sort restores invoice order.
        var selected = pageIndices is null || pageIndices.Count == 0
            ? Enumerable.Range(0, paginated.Count).ToList()
            : pageIndices.Where(i => i >= 0 && i < paginated.Count).Distinct().OrderBy(i => i).ToList();
        if (selected.Count == 0)
        {
            throw new InvalidOperationException("No pages selected to print.");
        }
        // PrintPage fires once per sheet, and cursor walks selected, so sheet n draws page
        // selected[n].
        var cursor = 0;
        using var document = new PrintDocument();
        // Match the saved name against the installed printers; keep the saved name when none matches.
        document.PrinterSettings.PrinterName =
            PrinterNameResolver.Resolve(printerName, PrinterSettings.InstalledPrinters.Cast<string>()) ?? printerName;
        document.DocumentName = "Charge Invoice " + invoice.InvoiceNo;
        // Zero margins leave the origin at the physical corner, which the hard-margin shift below
        // relies on.
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // The paper is set before printing so HardMargin and PageBounds in the handler describe
        // that paper.
        var paper = ApplyFormPaperSize(document);
        document.PrintPage += (_, e) =>
        {
            GuardPaperSize(e, printerName);
            var g = e.Graphics!;
            g.PageUnit = GraphicsUnit.Millimeter;
            // High enough to render crisp at print resolution.
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // ApplyFormPaperSize picks the paper first, so the hard margin is known and a zero-margin printer gives exactly 0.
            var unprintableXmm = e.PageSettings.HardMarginX / 100f * 25.4f;
            var unprintableYmm = e.PageSettings.HardMarginY / 100f * 25.4f;
            // Offsets from settings are added in mm after undoing the hard margin, letting each PC
            // nudge the whole form.
            g.TranslateTransform(-unprintableXmm + (float)s.InvoicePreprintOffsetX,
                -unprintableYmm + (float)s.InvoicePreprintOffsetY);
            // This sheet's slice of the selection: its invoice rows and its columns.
            var source = selected[cursor];
            DrawPage(g, invoice, paginated[source], pageBreakdowns[source], calibration);
            cursor++;
            e.HasMorePages = cursor < selected.Count;
        };
        document.Print();
        return paper;
    }

    // Matches by size rather than by reference: the printer's list holds its own PaperSize objects.
    private static PaperSelection ApplyFormPaperSize(PrintDocument document)
    {
        // Form size in hundredths of an inch; a registered paper within 0.2in either way counts as the form.
        var widthHundredths = (int)Math.Round(PageWidthMm * 100 / 25.4);
        // 250mm → 984 and 309mm → 1217 hundredths of an inch.
        var heightHundredths = (int)Math.Round(PageHeightMm * 100 / 25.4);
        foreach (PaperSize ps in document.PrinterSettings.PaperSizes)
        {
            // The first paper within 20 hundredths on both sides wins, even if a closer one comes
            // later.
            if (Math.Abs(ps.Width - widthHundredths) <= 20 && Math.Abs(ps.Height - heightHundredths) <= 20)
            {
                document.DefaultPageSettings.PaperSize = ps;
                return new PaperSelection(true, ps.PaperName, ps.Width, ps.Height);
            }
        }
        // Nothing fits: fall back to a custom size, which some drivers ignore and scale the form to fit.
        document.DefaultPageSettings.PaperSize =
            new PaperSize("BIR Charge Invoice", widthHundredths, heightHundredths);
        return new PaperSelection(false, "BIR Charge Invoice", widthHundredths, heightHundredths);
    }

    // Refuse a page clearly smaller than the form rather than letting the driver shrink it; PageBounds are in hundredths of an inch.
    private static void GuardPaperSize(PrintPageEventArgs e, string printerName)
    {
        var widthMm = e.PageBounds.Width / 100f * 25.4f;
        var heightMm = e.PageBounds.Height / 100f * 25.4f;
        // A zero or negative size carries no information, so it passes rather than blocking the
        // print.
        if (widthMm <= 0 || heightMm <= 0)
        {
            return;
        }
        // A 10mm shortfall is tolerated, so paper of at least 240×299mm counts as the form.
        if (widthMm >= PageWidthMm - 10f && heightMm >= PageHeightMm - 10f)
        {
            return;
        }
        throw new InvalidOperationException(
            $"'{printerName}' is using {widthMm:0} x {heightMm:0} mm paper, but the BIR charge " +
            $"invoice form is {PageWidthMm:0} x {PageHeightMm:0} mm. The form would print shrunk " +
            "to fit, landing every value in the wrong column. Install the printer's own driver (not the Windows generic one), add a user-defined " +
            $"{PageWidthMm:0} x {PageHeightMm:0} mm paper size, and set scaling to 100%."
        );
    }

    // Pages in invoice order, continuing on a blank sheet when items overflow one.
    private static List<List<InvoiceItem>> Paginate(List<InvoiceItem> items)
    {
        var pages = new List<List<InvoiceItem>>();
        // Math.Max makes zero items still run the loop once; e.g. 26 items give pages of 25 and 1.
        for (var start = 0; start < Math.Max(items.Count, 1); start += RowsPerPage)
        {
            pages.Add(items.Skip(start).Take(RowsPerPage).ToList());
        }
        return pages;
    }

    // One sheet: its invoice rows and its own totals columns.
    private static void DrawPage(Graphics g, Invoice invoice, List<InvoiceItem> items, VatBreakdownResult t, bool calibration)
    {
        // A monospace font keeps digits the same width, so right-aligned amounts line up.
        using var font = new Font("Courier New", FontPt, FontStyle.Regular, GraphicsUnit.Point);
        // Drawn on every sheet so the check still shows when only some pages print.
        if (calibration) DrawScaleBar(g, font);
        Field(g, font, HeaderDate.X, HeaderDate.Y, HeaderDate.W, StringAlignment.Near,
            invoice.IssueDate?.ToString("MM/dd/yyyy") ?? "", calibration);
        Field(g, font, HeaderCustomer.X, HeaderCustomer.Y, HeaderCustomer.W, StringAlignment.Near,
            invoice.Customer?.DisplayName ?? "", calibration);
        // The form has one TIN/Registration No. line, so the TIN wins over the free-text tax id when both are set.
        var tin = invoice.Customer?.Tin is { Length: > 0 } t2 ? t2 : invoice.Customer?.TaxId ?? "";
        Field(g, font, HeaderTin.X, HeaderTin.Y, HeaderTin.W, StringAlignment.Near, tin, calibration);
        Field(g, font, HeaderAddress.X, HeaderAddress.Y, HeaderAddress.W, StringAlignment.Near,
            invoice.Customer?.AddressLine ?? "", calibration);
        for (var row = 0; row < items.Count; row++)
        {
            var values = ItemRow(items[row]);
            // The extra 1mm drops the text below the row's top rule.
            var y = TableTop + row * RowHeight + 1f;
            foreach (var (key, x, w, align) in TableCols)
            {
                Field(g, font, x, y, w, align, values[key], calibration);
            }
        }
        // Opt leaves zero or null amounts blank, while TotalSales and TotalDue always print, even
        // as 0.00.
        Field(g, font, TotalsLeftX, 241f, TotalsLeftW, StringAlignment.Far, Opt(t.VatableSales), calibration);
        Field(g, font, TotalsLeftX, 248f, TotalsLeftW, StringAlignment.Far, Opt(t.Vat), calibration);
        Field(g, font, TotalsLeftX, 255f, TotalsLeftW, StringAlignment.Far, Opt(t.ZeroRated), calibration);
        Field(g, font, TotalsLeftX, 262f, TotalsLeftW, StringAlignment.Far, Opt(t.VatExempt), calibration);
        Field(g, font, TotalsRightX, 241f, TotalsRightW, StringAlignment.Far, Money(t.TotalSales), calibration);
        Field(g, font, TotalsRightX, 247f, TotalsRightW, StringAlignment.Far, Opt(t.LessVat), calibration);
        Field(g, font, TotalsRightX, 253f, TotalsRightW, StringAlignment.Far, Opt(t.NetOfVat), calibration);
        Field(g, font, TotalsRightX, 259f, TotalsRightW, StringAlignment.Far, Opt(t.LessDiscount), calibration);
        // The VAT amount appears twice on the form, once in each totals column.
        Field(g, font, TotalsRightX, 265f, TotalsRightW, StringAlignment.Far, Opt(t.Vat), calibration);
        Field(g, font, TotalsRightX, 271f, TotalsRightW, StringAlignment.Far, Opt(t.LessWht), calibration);
        Field(g, font, TotalsRightX, 278f, TotalsRightW, StringAlignment.Far, Money(t.TotalDue), calibration);
    }

    // 50mm means this PC is honouring scale 100%, so any other reading tells the admin to recheck the driver before running a batch.
    private static void DrawScaleBar(Graphics g, Font font)
    {
        using var pen = new Pen(Color.Black, 0.3f);
        // Drawn in mm under the page transform, so a 100% print measures 50mm from 20 to 70.
        g.DrawLine(pen, 20f, 200f, 70f, 200f);
        g.DrawLine(pen, 20f, 198.5f, 20f, 201.5f);
        g.DrawLine(pen, 70f, 198.5f, 70f, 201.5f);
        g.DrawString("50mm - if this bar is not exactly 50mm the printer is scaling",
            font, Brushes.Black, 20f, 201.5f);
    }

    private static void Field(Graphics g, Font font, float x, float y, float width,
        StringAlignment align, string text, bool calibration)
    {
        if (calibration)
        {
            using var pen = new Pen(Color.Gray, 0.2f) {DashStyle = System.Drawing.Drawing2D.DashStyle.Dash};
            // Frames the field's row band so the calibration print can be laid over the form.
            g.DrawRectangle(pen, x, y, width, RowHeight);
        }
        // Empty text still gets its frame in calibration, so blank fields can be lined up too.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        using var format = new StringFormat(StringFormatFlags.NoWrap)
        {
            Alignment = align,
            // Never wrap over the next row.
            Trimming = StringTrimming.None,
        };
        // The text box is 8.4mm tall, 2mm more than a row, so descenders are not clipped.
        g.DrawString(text, font, Brushes.Black, new RectangleF(x, y, width, 8.4f), format);
    }

    // Per-column cells, keyed to TableCols so a column cannot be added without a value for it.
    private static Dictionary<string, string> ItemRow(InvoiceItem item)
    {
        // The product name, plus " — " and the variant name when set, takes precedence over the
        // free-text description.
        var name = item.Product?.Name is { } productName
            ? productName + (item.Variant?.Name is { } variantName ? " — " + variantName : "")
            : item.Description ?? "";
        // Whole quantities print without decimals, e.g. 3 → "3", 2.5 → "2.50".
        var quantity = item.Quantity == Math.Truncate(item.Quantity)
            ? ((long)item.Quantity).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : item.Quantity.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        return new Dictionary<string, string>
        {
            // The unit follows the name when set.
            ["description"] = string.IsNullOrEmpty(item.Unit) ? name : name + " " + item.Unit,
            ["lotNo"] = item.LotNumber ?? "",
            ["expiry"] = item.ExpiryDate?.ToString("MM/dd/yyyy") ?? "",
            ["quantity"] = quantity,
            ["unitPrice"] = Money(item.UnitPrice),
            ["amount"] = Money(item.LineTotal),
        };
    }

    /// <summary>
    /// Negative amounts are blanked too, not only zero.
    /// </summary>
    private static string Opt(decimal? v) => v.GetValueOrDefault() > 0 ? Money(v!.Value) : "";
    /// <summary>
    /// Invariant culture fixes the separators, e.g. 1234.5 → "1,234.50", whatever the PC's region.
    /// </summary>
    private static string Money(decimal v) => v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
}
