/*
 * Turns a HistoryReport into a WPF FlowDocument sized to the printer picked in the standard print
 * dialog, and prints it. Print shows the dialog, passes its printable width and height to
 * BuildDocument, then sends the document's paginator to the printer and returns a status message
 * for the caller. BuildDocument stacks header lines, a summary table, the per-transaction table,
 * payment-method and revenue-by-source tables, and a footer, in that order. Small factory helpers
 * build most paragraphs and cells so padding, borders and colours match, and the static brushes
 * below are shared by all of them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.Services;

/// <summary>
/// Sales Report (summary + all transactions + payment methods + revenue by source).
/// </summary>
public static class HistoryReportPrinter
{
    /// <summary>
    /// Shared palette. Para and Centered fall back to Ink when no brush is passed.
    /// </summary>
    private static readonly Brush Ink = Brushes.Black;
    private static readonly Brush Muted = Brushes.Gray;
    private static readonly Brush Good = Brushes.SeaGreen;
    private static readonly Brush Warn = Brushes.DarkOrange;
    private static readonly Brush Bad = Brushes.Firebrick;
    private static readonly Brush Rule = Brushes.Silver;

    /// <summary>
    /// Cancelling is not an error. It returns a message instead of throwing, so callers can show
    /// the result either way.
    /// </summary>
    public static string Print(HistoryReport report, string companyName, string branchName, string generatedBy)
    {
        var dialog = new PrintDialog();
        // ShowDialog returns bool?, so comparing with true treats both false and null as a cancel.
        if (dialog.ShowDialog() != true) return "Print cancelled.";

        // The page size comes from the chosen printer's printable area, so layout matches the
        // paper actually selected.
        var document = BuildDocument(report, companyName, branchName, generatedBy,
            dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);

        // FlowDocument exposes its paginator only through the IDocumentPaginatorSource interface,
        // hence the cast. "Sales Report" is the print job description.
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "Sales Report");
        return $"Printed {report.Rows.Count} transaction(s).";
    }

    // ── Document ────────────────────────────────────────────────────────────
    private static FlowDocument BuildDocument(HistoryReport report, string companyName, string branchName,
        string generatedBy, double pageWidth, double pageHeight)
    {
        // An infinite ColumnWidth stops FlowDocument from splitting a wide page into several text
        // columns. PagePadding 48 is half an inch at 96 units per inch.
        var doc = new FlowDocument
        {
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            PagePadding = new Thickness(48),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10.5,
            Foreground = Ink,
        };

        // Header — company + title + period (+ branch when filtered).
        if (!string.IsNullOrWhiteSpace(companyName))
            doc.Blocks.Add(Centered(companyName.ToUpperInvariant(), 15, FontWeights.Bold, null));
        // The margin is passed by name so the brush parameter keeps its default and the title
        // prints in Ink.
        doc.Blocks.Add(Centered("SALES REPORT", 12, FontWeights.Bold, margin: new Thickness(0, 2, 0, 0)));
        doc.Blocks.Add(Centered(PeriodText(report), 9.5, FontWeights.Normal, new Thickness(0, 2, 0, 0), Muted));
        if (!string.IsNullOrWhiteSpace(branchName))
            doc.Blocks.Add(Centered("Branch: " + branchName, 9.5, FontWeights.Normal, new Thickness(0, 1, 0, 0), Muted));

        // A 2-unit black rule separates the header from the report body.
        doc.Blocks.Add(HeavyRule());

        // Summary cards as a 2-column key/value table.
        doc.Blocks.Add(SectionTitle("SUMMARY"));
        var summary = KvTable();
        // The next two labels start with spaces so they read as indented sub-lines under the
        // revenue figure.
        AddKv(summary, "Total Revenue (collected)", Peso(report.TotalCollected), bold: true);
        AddKv(summary, "    AR Payments", Peso(report.ArPayments), labelBrush: Muted);
        AddKv(summary, "    POS Sales", Peso(report.PosSales), labelBrush: Muted);
        AddKv(summary, "Total Invoiced (billed)", Peso(report.TotalInvoiced));
        AddKv(summary, "Outstanding A/R", Peso(report.OutstandingAr),
            valueBrush: report.OutstandingAr > 0 ? Bad : Ink);
        // The total counts every row. The invoice and POS counts are taken from the report as
        // given, not recounted here.
        AddKv(summary, "Total Transactions", $"{report.Rows.Count}    ({report.InvoiceCount} invoices · {report.PosCount} POS)");
        doc.Blocks.Add(summary);

        // All transactions table.
        doc.Blocks.Add(SectionTitle("SALES TRANSACTIONS"));
        doc.Blocks.Add(TransactionsTable(report));

        // Payment methods.
        doc.Blocks.Add(SectionTitle("PAYMENT METHODS"));
        var methods = KvTable();
        // An empty list still gets one placeholder row, so the section never shows as an empty
        // table.
        if (report.PaymentMethods.Count == 0)
            AddKv(methods, "—", "", labelBrush: Muted);
        foreach (var m in report.PaymentMethods)
            AddKv(methods, m.Name, $"{Peso(m.Amount)}   ({m.Percent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}%)");
        doc.Blocks.Add(methods);

        // Revenue by source.
        doc.Blocks.Add(SectionTitle("REVENUE BY SOURCE"));
        var revenue = KvTable();
        // Shares are computed against TotalCollected, e.g. 2,500 of 10,000 prints "(25.0%)".
        AddKv(revenue, "AR Payments", $"{Peso(report.ArPayments)}   ({Pct(report.ArPayments, report.TotalCollected)})", labelBrush: Muted);
        AddKv(revenue, "POS Sales", $"{Peso(report.PosSales)}   ({Pct(report.PosSales, report.TotalCollected)})", labelBrush: Muted);
        // topBorder draws a line above both cells of the TOTAL row.
        AddKv(revenue, "TOTAL", Peso(report.TotalCollected), bold: true, topBorder: true);
        doc.Blocks.Add(revenue);

        // Footer.
        var footerParts = new[]
        {
            $"Printed {DateTime.Now:MMM d, yyyy h:mm tt}",
            string.IsNullOrWhiteSpace(generatedBy) ? null : generatedBy,
            string.IsNullOrWhiteSpace(branchName) ? null : branchName,
        };
        // Blank parts are dropped before joining, so no doubled separators appear. The timestamp
        // uses the current culture, unlike the invariant-formatted row dates.
        doc.Blocks.Add(Centered(string.Join("  ·  ", footerParts.Where(s => !string.IsNullOrWhiteSpace(s))),
            8.5, FontWeights.Normal, new Thickness(0, 22, 0, 0), Muted));

        return doc;
    }

    // ── Transactions table ──────────────────────────────────────────────────
    private static Table TransactionsTable(HistoryReport report)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 0), FontSize = 9.5 };
        // Nine relative widths, one per header cell. They sum to 10.3, so Date / Time gets 1.6 /
        // 10.3 ≈ 15.5% of the width.
        foreach (var w in new[] { 1.2, 1.6, 1.6, 0.9, 0.8, 1.1, 1.0, 1.0, 1.1 })
            table.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });

        // The table has three row groups in order: header, one body row per report row, and the
        // grand total.
        var header = new TableRowGroup();
        var hr = new TableRow();
        AddHeadCell(hr, "Reference");
        AddHeadCell(hr, "Date / Time");
        AddHeadCell(hr, "Customer");
        AddHeadCell(hr, "Method");
        AddHeadCell(hr, "Source");
        AddHeadCell(hr, "User");
        AddHeadCell(hr, "Amount", right: true);
        AddHeadCell(hr, "Paid", right: true);
        AddHeadCell(hr, "Status");
        header.Rows.Add(hr);
        table.RowGroups.Add(header);

        var body = new TableRowGroup();
        foreach (var r in report.Rows)
        {
            var row = new TableRow();
            row.Cells.Add(BodyCell(r.Reference));
            // The invariant culture keeps month names in English whatever the machine's locale.
            row.Cells.Add(BodyCell(r.CreatedLocal.ToString("MMM d, yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture), brush: Muted));
            row.Cells.Add(BodyCell(r.Customer));
            // A blank method shows an em dash so the cell is never visually empty.
            row.Cells.Add(BodyCell(string.IsNullOrWhiteSpace(r.PaymentMethod) ? "—" : r.PaymentMethod, brush: Muted));
            row.Cells.Add(SourceCell(r.Source));
            row.Cells.Add(BodyCell(string.IsNullOrWhiteSpace(r.Cashier) ? "—" : r.Cashier, brush: Muted));
            row.Cells.Add(BodyCell(Peso(r.Amount), right: true, bold: true));
            row.Cells.Add(BodyCell(Peso(r.Paid), right: true, bold: true));
            row.Cells.Add(StatusCell(r.PaymentStatus));
            body.Rows.Add(row);
        }
        table.RowGroups.Add(body);

        // Grand total row (spans the leading columns, then billed total + collected total).
        var total = new TableRowGroup();
        var tr = new TableRow();
        // ColumnSpan 6 covers Reference through User. The next three cells then land under Amount,
        // Paid and Status (6 + 3 = 9 columns). The totals come from report.BilledTotal and
        // report.TotalCollected, not from summing the rows.
        tr.Cells.Add(new TableCell(Para($"TOTAL  ({report.Rows.Count} transactions)", bold: true, align: TextAlignment.Right))
        { ColumnSpan = 6, Padding = new Thickness(4, 6, 4, 4), BorderBrush = Ink, BorderThickness = new Thickness(0, 1, 0, 0) });
        tr.Cells.Add(new TableCell(Para(Peso(report.BilledTotal), bold: true, align: TextAlignment.Right))
        { Padding = new Thickness(4, 6, 4, 4), BorderBrush = Ink, BorderThickness = new Thickness(0, 1, 0, 0) });
        tr.Cells.Add(new TableCell(Para(Peso(report.TotalCollected), bold: true, align: TextAlignment.Right))
        { Padding = new Thickness(4, 6, 4, 4), BorderBrush = Ink, BorderThickness = new Thickness(0, 1, 0, 0) });
        // This empty cell carries the top border across the Status column.
        tr.Cells.Add(new TableCell(Para("")) { Padding = new Thickness(4, 6, 4, 4), BorderBrush = Ink, BorderThickness = new Thickness(0, 1, 0, 0) });
        total.Rows.Add(tr);
        table.RowGroups.Add(total);

        return table;
    }

    /// <summary>
    /// Header cells get a black bottom border and extra bottom padding to set them off from the
    /// silver-ruled body rows.
    /// </summary>
    private static void AddHeadCell(TableRow row, string text, bool right = false) =>
        row.Cells.Add(new TableCell(Para(text, bold: true, align: right ? TextAlignment.Right : TextAlignment.Left))
        {
            Padding = new Thickness(4, 4, 4, 6),
            BorderBrush = Ink,
            BorderThickness = new Thickness(0, 0, 0, 1),
        });

    /// <summary>
    /// Body cells use the light Rule brush for their bottom border, giving thin separators between
    /// transactions.
    /// </summary>
    private static TableCell BodyCell(string text, bool right = false, bool bold = false, Brush? brush = null) =>
        new(Para(text, bold: bold, align: right ? TextAlignment.Right : TextAlignment.Left, brush: brush))
        {
            Padding = new Thickness(4, 5, 4, 5),
            BorderBrush = Rule,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };

    /// <summary>
    /// Only an exact, case-sensitive "Invoice" gets the pink chip. Any other value is shown as POS.
    /// </summary>
    private static TableCell SourceCell(string source)
    {
        // The padding spaces inside each Run widen the coloured background into a chip.
        var run = source == "Invoice"
            ? new Run(" Invoice ") { Background = Brushes.LavenderBlush, Foreground = Brushes.MediumVioletRed }
            : new Run(" POS ") { Background = Brushes.AliceBlue, Foreground = Brushes.SteelBlue };
        var para = new Paragraph(run) { FontSize = 8.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0) };
        return new TableCell(para) { Padding = new Thickness(4, 5, 4, 5), BorderBrush = Rule, BorderThickness = new Thickness(0, 0, 0, 1) };
    }

    /// <summary>
    /// "paid" is green and "partially paid" is orange. Any other status text, including a different
    /// casing, is red.
    /// </summary>
    private static TableCell StatusCell(string status)
    {
        var brush = status == "paid" ? Good : status == "partially paid" ? Warn : Bad;
        return new TableCell(Para(status, bold: true, align: TextAlignment.Left, brush: brush))
        {
            Padding = new Thickness(4, 5, 4, 5),
            BorderBrush = Rule,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
    }

    // ── Key / value table ───────────────────────────────────────────────────
    private static Table KvTable()
    {
        // Two columns at 3:1.4 give the label about 68% of the width. One row group is created up
        // front because AddKv always writes to RowGroups[0].
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 0) };
        table.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.4, GridUnitType.Star) });
        table.RowGroups.Add(new TableRowGroup());
        return table;
    }

    /// <summary>
    /// Works only on tables from KvTable, which guarantees the single row group exists.
    /// </summary>
    private static void AddKv(Table table, string label, string value,
        bool bold = false, bool topBorder = false, Brush? labelBrush = null, Brush? valueBrush = null)
    {
        var row = new TableRow();
        // BorderBrush is set on both cells regardless. A zero thickness simply hides it when
        // topBorder is false.
        var border = topBorder ? new Thickness(0, 1, 0, 0) : new Thickness(0);
        row.Cells.Add(new TableCell(Para(label, bold: bold, brush: labelBrush)) { Padding = new Thickness(0, 3, 4, 3), BorderBrush = Ink, BorderThickness = border });
        row.Cells.Add(new TableCell(Para(value, bold: bold, align: TextAlignment.Right, brush: valueBrush)) { Padding = new Thickness(4, 3, 0, 3), BorderBrush = Ink, BorderThickness = border });
        table.RowGroups[0].Rows.Add(row);
    }

    // ── Blocks ──────────────────────────────────────────────────────────────
    private static Paragraph Para(string text, bool bold = false, TextAlignment align = TextAlignment.Left, Brush? brush = null) => new(new Run(text))
    {
        Margin = new Thickness(0),
        TextAlignment = align,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        Foreground = brush ?? Ink,
    };

    private static Paragraph Centered(string text, double size, FontWeight weight, Thickness? margin = null, Brush? brush = null)
        => new(new Run(text)) { TextAlignment = TextAlignment.Center, FontSize = size, FontWeight = weight, Foreground = brush ?? Ink, Margin = margin ?? new Thickness(0) };

    /// <summary>
    /// A section heading with a silver underline and 16 units of space above it.
    /// </summary>
    private static Paragraph SectionTitle(string text) => new(new Run(text))
    {
        FontSize = 10.5,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 16, 0, 2),
        Padding = new Thickness(0, 0, 0, 4),
        BorderBrush = Rule,
        BorderThickness = new Thickness(0, 0, 0, 1),
    };

    /// <summary>
    /// An empty paragraph whose only visible part is its 2-unit bottom border, used as a heavy
    /// horizontal rule.
    /// </summary>
    private static Paragraph HeavyRule() => new()
    {
        Margin = new Thickness(0, 8, 0, 0),
        Padding = new Thickness(0),
        BorderBrush = Ink,
        BorderThickness = new Thickness(0, 0, 0, 2),
    };

    // ── Helpers ─────────────────────────────────────────────────────────────
    private static string PeriodText(HistoryReport r)
    {
        // Both bounds give a range, one bound gives an open-ended phrase, and neither gives "All
        // dates". Month names follow the current culture.
        if (r.FromLocal is { } f && r.ToLocal is { } t) return $"{f:MMM d, yyyy} — {t:MMM d, yyyy}";
        if (r.FromLocal is { } from) return $"from {from:MMM d, yyyy}";
        if (r.ToLocal is { } to) return $"until {to:MMM d, yyyy}";
        return "All dates";
    }

    /// <summary>
    /// Formats with group separators and two decimals, e.g. 1234.5 becomes "₱1,234.50".
    /// </summary>
    private static string Peso(decimal v) => "₱" + v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A zero or negative whole yields "0.0%" instead of dividing. The division is done in decimal
    /// before converting to double.
    /// </summary>
    private static string Pct(decimal part, decimal whole) =>
        (whole > 0 ? (double)(part / whole) * 100.0 : 0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";
}
