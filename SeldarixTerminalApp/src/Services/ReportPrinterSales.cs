/*
 * Builds a sales report as a WPF FlowDocument and sends it to the printer picked in the Windows
 * print dialog. PrintSalesReport takes the page size from the dialog, BuildSalesDocument stacks
 * the header, summary, transaction, return, AR-payment, analytics and net-profit sections, and
 * KeepRowsTogether then turns every table into one block per row before the paginator prints. The
 * Modules flags decide which revenue streams get summary rows, counts and source rows, and
 * HasAdvancedReports decides whether payment methods and percentages appear. Sections use the
 * partial class's shared helpers (Para, Centered, SectionTitle, HeavyRule and the Ink, Muted, Bad
 * and Good brushes) plus the cell and money helpers below. In every table, header, body and total
 * rows must keep the same column order.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.Services;

/// <summary>
/// Sales-report printing — an auto-paginating FlowDocument with header, SUMMARY (revenue
/// breakdown, gross vs net, credit note / loyalty portions), SALES TRANSACTIONS, returns,
/// AR payments, PAYMENT METHODS, REVENUE BY SOURCE and NET PROFIT.
/// </summary>
public static partial class ReportPrinter
{
    /// <summary>Opens the Windows print dialog and prints the sales report. Returns a user-facing status line.</summary>
    public static string PrintSalesReport(SalesPrintData d, string companyName, string branchName, string generatedBy)
    {
        // The chosen printer's printable area becomes the FlowDocument page size, so the document
        // is only built after the dialog closes with OK.
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
        {
            // Cancelling returns before any document is built, so nothing is sent to the printer.
            return "Print cancelled.";
        }

        var doc = BuildSalesDocument(d, companyName, branchName, generatedBy,
            dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        // Must run after the document is complete and before printing. It swaps every top-level
        // table for per-row containers and moves each paragraph's inlines into TextBlocks, which
        // empties those paragraphs, so the document can't be rebuilt from them afterwards.
        KeepRowsTogether(doc);
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Sales Report");
        // The status counts sales transactions only; return and AR-payment rows are not included
        // in the number.
        return $"Printed {d.Transactions.Count} transaction(s).";
    }

    private static FlowDocument BuildSalesDocument(SalesPrintData data, string companyName, string branchName,
        string generatedBy, double pageWidth, double pageHeight)
    {
        // Short aliases: s holds the money totals and counts, m holds the module on/off flags used
        // throughout the build.
        var s = data.Summary;
        var m = data.Modules;

        var doc = new FlowDocument
        {
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            PagePadding = new Thickness(48),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10.5,
            Foreground = Ink
        };

        // ---- Header --------------------------------------------------------
        if (!string.IsNullOrWhiteSpace(companyName))
        {
            doc.Blocks.Add(Centered(companyName.ToUpperInvariant(), 15, FontWeights.Bold));
        }
        doc.Blocks.Add(Centered("SALES REPORT", 12, FontWeights.Bold, new Thickness(0, 2, 0, 0)));
        // The period line is always printed, even when both dates are missing, because
        // SalesPeriodText falls back to the raw text or an empty string.
        doc.Blocks.Add(Centered(SalesPeriodText(data), 9.5, FontWeights.Normal, new Thickness(0, 2, 0, 0), Muted));
        if (!string.IsNullOrWhiteSpace(branchName))
        {
            doc.Blocks.Add(Centered("Branch: " + branchName, 9.5, FontWeights.Normal, new Thickness(0, 1, 0, 0), Muted));
        }
        if (!data.HasAdvancedReports)
        {
            // Basic-plan notice in the header, matching the sections that are skipped or reduced
            // further down for that plan.
            doc.Blocks.Add(Centered("Basic Plan · Summary & Transactions", 8.5, FontWeights.Normal,
                new Thickness(0, 2, 0, 0), Muted));
        }
        doc.Blocks.Add(HeavyRule());

        // ---- Summary -------------------------------------------------------
        doc.Blocks.Add(SectionTitle("SUMMARY"));
        var summaryTable = SummaryTable();
        // Revenue comes first and bold; the rows under it are indented with four spaces and drawn
        // muted to read as its breakdown.
        SumRow(summaryTable, "Total Revenue (collected)", Peso(s.TotalRevenue), bold: true);
        if (m.Invoices)
        {
            // When order refunds exist, AR is shown at its gross figure with the refunds as a
            // separate red deduction line. Without refunds the single net breakdown value is shown
            // and no "(gross)" tag is added.
            var grossOrders = s.OrderReturns > 0;
            SumRow(summaryTable, "    AR Payments" + (grossOrders ? " (gross)" : ""),
                Peso(grossOrders ? s.ArGross : s.Breakdown.ArCollections), labelBrush: Muted);
            if (grossOrders)
            {
                SumRow(summaryTable, "    Less: Order Returns (refunds)", PesoNeg(s.OrderReturns),
                    labelBrush: Bad, valueBrush: Bad);
            }
        }
        if (m.Pos)
        {
            // Any one of the three POS deductions switches the POS line to its gross figure. Each
            // deduction then gets its own red "Less:" row only when it is above zero.
            var grossPos = s.PosReturns > 0 || s.PosCreditNotes > 0 || s.LoyaltyPointsRedeemed > 0;
            SumRow(summaryTable, "    POS Sales" + (grossPos ? " (gross)" : ""),
                Peso(grossPos ? s.PosGross : s.Breakdown.Pos), labelBrush: Muted);
            if (s.PosCreditNotes > 0)
            {
                SumRow(summaryTable, "    Less: Paid by Credit Note (non-cash)", PesoNeg(s.PosCreditNotes),
                    labelBrush: Bad, valueBrush: Bad);
            }
            if (s.LoyaltyPointsRedeemed > 0)
            {
                SumRow(summaryTable, "    Less: Paid by Loyalty Points (non-cash)", PesoNeg(s.LoyaltyPointsRedeemed),
                    labelBrush: Bad, valueBrush: Bad);
            }
            if (s.PosReturns > 0)
            {
                SumRow(summaryTable, "    Less: POS Returns (refunds)", PesoNeg(s.PosReturns),
                    labelBrush: Bad, valueBrush: Bad);
            }
        }
        if (m.Pharmacy) SumRow(summaryTable, "    Dispensing", Peso(s.Breakdown.Dispensing), labelBrush: Muted);
        if (m.Abc) SumRow(summaryTable, "    ABC Clinic Collections", Peso(s.Breakdown.Abc), labelBrush: Muted);
        // These two rows are not indented because they sit outside the revenue breakdown. With POS
        // enabled, loyalty points can therefore appear twice: once as a POS deduction and once
        // here.
        if (s.CreditNotesRedeemed > 0)
        {
            SumRow(summaryTable, "Paid by Credit Note (non-cash, not in revenue)", Peso(s.CreditNotesRedeemed));
        }
        if (s.LoyaltyPointsRedeemed > 0)
        {
            SumRow(summaryTable, "Paid by Loyalty Points (non-cash, not in revenue)", Peso(s.LoyaltyPointsRedeemed));
        }
        if (m.Invoices)
        {
            SumRow(summaryTable, "Total Invoiced (billed)", Peso(s.TotalInvoiced));
            // Any positive outstanding balance is drawn in red; zero or less stays black.
            SumRow(summaryTable, "Outstanding A/R", Peso(s.OutstandingAr),
                valueBrush: s.OutstandingAr > 0 ? Bad : Ink);
        }
        // The count row carries a two-run paragraph (total plus muted per-module breakdown), so it
        // goes through SumRowValuePara instead of SumRow.
        SumRowValuePara(summaryTable, "Total Transactions", TransactionCountPara(data));
        doc.Blocks.Add(summaryTable);

        // ---- Transactions --------------------------------------------------
        doc.Blocks.Add(HeavyRule());
        doc.Blocks.Add(SectionTitle("SALES TRANSACTIONS"));
        // The transactions table is always added; when there are no transactions it holds a single
        // placeholder row spanning all columns.
        doc.Blocks.Add(SalesTxnTable(data));

        // ---- Returns (POS) -------------------------------------------------
        if (data.Returns.Count > 0)
        {
            doc.Blocks.Add(HeavyRule());
            doc.Blocks.Add(SectionTitle("POS RETURNS (REFUNDS)"));
            doc.Blocks.Add(ReturnsTable(data.Returns));
        }

        // ---- Order returns -------------------------------------------------
        if (data.OrderReturns.Count > 0)
        {
            doc.Blocks.Add(HeavyRule());
            doc.Blocks.Add(SectionTitle("ORDER RETURNS (REFUNDS)"));
            doc.Blocks.Add(ReturnsTable(data.OrderReturns));
        }

        // ---- AR Payments ---------------------------------------------------
        if (m.Invoices && data.ArPayments.Count > 0)
        {
            doc.Blocks.Add(HeavyRule());
            doc.Blocks.Add(SectionTitle("AR PAYMENTS COLLECTED"));
            doc.Blocks.Add(ArPaymentsTable(data));
        }

        // ---- Payment methods + revenue by source (analytics blocks) --------
        doc.Blocks.Add(HeavyRule());
        // Payment methods appear only on the advanced plan and only when there is at least one
        // method. The heavy rule above is added regardless of this check.
        if (data.HasAdvancedReports && data.Methods.Count > 0)
        {
            doc.Blocks.Add(SectionTitle("PAYMENT METHODS"));
            var methodTable = SummaryTable();
            foreach (var method in data.Methods)
            {
                // A missing method label prints as a dash, and the percentage is converted to
                // double for AmountPctPara's "0.#" formatting.
                SumRowValuePara(methodTable, method.Label ?? "—",
                    AmountPctPara(Peso(method.Amount), (double)method.Percentage));
            }
            doc.Blocks.Add(methodTable);
        }

        doc.Blocks.Add(SectionTitle("REVENUE BY SOURCE"));
        var sourceTable = SummaryTable();
        // TotalRevenue is both the percentage denominator and the TOTAL row value, so that row is
        // not the sum of the listed sources.
        var total = s.TotalRevenue;
        foreach (var (label, value) in RevenueSources(data))
        {
            // Sources at zero or below are left out entirely, in both plans.
            if (value <= 0) continue;
            if (data.HasAdvancedReports)
            {
                // The percentage is computed in decimal, then rounded to one place as a double.
                // For example, 2,500 of 10,000 gives 25.0, printed as "25%". A zero or negative
                // total gives 0 and avoids dividing by zero.
                SumRowValuePara(sourceTable, label,
                    AmountPctPara(Peso(value), total > 0 ? Math.Round((double)(value / total) * 100, 1) : 0));
            }
            else
            {
                SumRow(sourceTable, label, Peso(value));
            }
        }
        // The total gets a thin top border via topBorder and bold text in both cells.
        SumRow(sourceTable, "TOTAL", Peso(total), bold: true, topBorder: true);
        doc.Blocks.Add(sourceTable);

        if (!data.HasAdvancedReports)
        {
            // On the basic plan, sources are listed without percentages and this note follows the
            // table.
            doc.Blocks.Add(Centered("Payment-method analytics & revenue charts are available on the Advanced Reports plan.",
                8.5, FontWeights.Normal, new Thickness(0, 8, 0, 0), Muted));
        }

        // ---- Net Profit ----------------------------------------------------
        doc.Blocks.Add(HeavyRule());
        doc.Blocks.Add(SectionTitle("NET PROFIT"));
        var profit = SummaryTable();
        SumRow(profit, "Total Revenue (collected)", Peso(s.TotalRevenue));
        SumRow(profit, "Less: Expenses", PesoNeg(s.TotalExpenses), valueBrush: Bad);
        // NET PROFIT is green when zero or positive and red when negative.
        SumRow(profit, "NET PROFIT", Peso(s.NetProfit), bold: true, topBorder: true,
            valueBrush: s.NetProfit >= 0 ? Good : Bad);
        doc.Blocks.Add(profit);

        // ---- Footer --------------------------------------------------------
        var footer = string.Join("  ·  ", new[]
        {
            $"Printed {DateTime.Now:MMM d, yyyy h:mm tt}",
            string.IsNullOrWhiteSpace(generatedBy) ? null : generatedBy,
            string.IsNullOrWhiteSpace(branchName) ? null : branchName
        }.Where(x => !string.IsNullOrWhiteSpace(x)));
        doc.Blocks.Add(Centered(footer, 8.5, FontWeights.Normal, new Thickness(0, 22, 0, 0), Muted));

        return doc;
    }

    /// <summary>
    /// One row per transaction. The Credit Note / Points columns appear only when at least one
    /// transaction used them (blank for the others).
    /// </summary>
    private static Table SalesTxnTable(SalesPrintData data)
    {
        // Optional columns appear only if at least one transaction has a positive amount for them.
        // Every header, body and total row below checks the same two flags, so the cell counts
        // stay equal.
        var showCN = data.Transactions.Any(t => t.CreditNote > 0);
        var showPts = data.Transactions.Any(t => t.LoyaltyPoints > 0);
        // Eight fixed columns (Reference, Date/Time, Customer, User, Source, Amount, Paid to date,
        // Status) plus up to two optional ones. The count is only used to span the empty-table
        // placeholder across the full width.
        var colCount = 8 + (showCN ? 1 : 0) + (showPts ? 1 : 0);

        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 0), FontSize = 9.5 };
        // Star weights, in the same order as the AddHead calls below: the seven fixed leading
        // columns, then the optional ones, then Status, which always comes last.
        var weights = new List<double> { 0.85, 1.65, 1.6, 1.05, 0.7, 0.85, 0.9 };   // Reference … Amount … Paid to date
        if (showCN) weights.Add(0.8);
        if (showPts) weights.Add(0.6);
        weights.Add(0.6);                                                              // Status
        foreach (var w in weights)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
        }

        var headerGroup = new TableRowGroup();
        var header = new TableRow();
        AddHead(header, "Reference");
        AddHead(header, "Date / Time");
        AddHead(header, "Customer");
        AddHead(header, "User");
        AddHead(header, "Source");
        AddHead(header, "Amount", right: true);
        AddHead(header, "Paid to date", right: true);
        if (showCN) AddHead(header, "Credit Note", right: true);
        if (showPts) AddHead(header, "Points", right: true);
        AddHead(header, "Status");
        headerGroup.Rows.Add(header);
        table.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();
        if (data.Transactions.Count == 0)
        {
            var empty = new TableRow();
            // Placeholder row spanning every column, so the table still has a body row when there
            // are no transactions.
            empty.Cells.Add(new TableCell(Para("No transactions found for this period.", brush: Muted))
            {
                ColumnSpan = colCount,
                Padding = new Thickness(4, 10, 4, 10),
                BorderBrush = Rule, BorderThickness = new Thickness(0, 0, 0, 1)
            });
            bodyGroup.Rows.Add(empty);
        }
        foreach (var t in data.Transactions)
        {
            var row = new TableRow();
            row.Cells.Add(Cell(t.Reference ?? "—"));
            row.Cells.Add(Cell(t.Datetime ?? "—", brush: Muted));
            row.Cells.Add(Cell(OrDash(t.Customer)));
            row.Cells.Add(Cell(string.IsNullOrWhiteSpace(t.UserName) ? "—" : t.UserName, brush: Muted));
            // Source text is bold and coloured by the transaction's source type through
            // SourceBrush.
            row.Cells.Add(Cell(t.Source ?? "—", bold: true, brush: SourceBrush(t.SourceType)));
            row.Cells.Add(Cell(Peso(t.Amount), right: true, bold: true));
            row.Cells.Add(Cell(Peso(t.Paid), right: true, bold: true));
            if (showCN) row.Cells.Add(Cell(t.CreditNote > 0 ? Peso(t.CreditNote) : "—", right: true, brush: Muted));
            // Loyalty points are shown through Peso, so they print as a peso amount; rows without
            // points show a dash.
            if (showPts) row.Cells.Add(Cell(t.LoyaltyPoints > 0 ? Peso(t.LoyaltyPoints) : "—", right: true, brush: Muted));
            // A null status prints as empty text. Every status other than paid or partial, null
            // included, gets the red brush.
            row.Cells.Add(Cell(t.PaymentStatus ?? "", brush: PaymentStatusBrush(t.PaymentStatus)));
            bodyGroup.Rows.Add(row);
        }
        table.RowGroups.Add(bodyGroup);

        var footGroup = new TableRowGroup();
        var total = new TableRow();
        // The label spans the first five columns (Reference to Source), so the sums that follow
        // line up under Amount, Paid to date and the optional columns.
        total.Cells.Add(new TableCell(Para($"TOTAL  ({data.Transactions.Count} transactions)",
            bold: true, align: TextAlignment.Right))
        {
            ColumnSpan = 5,
            Padding = new Thickness(4, 6, 4, 4),
            BorderBrush = Ink, BorderThickness = new Thickness(0, 1, 0, 0)
        });
        total.Cells.Add(FootCell(Peso(data.Transactions.Sum(t => t.Amount))));
        total.Cells.Add(FootCell(Peso(data.Transactions.Sum(t => t.Paid))));
        if (showCN) total.Cells.Add(FootCell(Peso(data.Transactions.Sum(t => t.CreditNote))));
        if (showPts) total.Cells.Add(FootCell(Peso(data.Transactions.Sum(t => t.LoyaltyPoints))));
        // Blank cell under Status, which keeps the total row's cell count equal to the header's.
        total.Cells.Add(FootCell(""));
        footGroup.Rows.Add(total);
        table.RowGroups.Add(footGroup);

        return table;
    }

    /// <summary>POS / order returns table.</summary>
    private static Table ReturnsTable(List<SalesPrintReturn> rows)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 0), FontSize = 9.5 };
        // Seven star-weighted columns, one for each of the seven headers below.
        foreach (var w in new[] { 1.2, 1.5, 1.4, 1.0, 1.2, 1.2, 1.1 })
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
        }
        var headerGroup = new TableRowGroup();
        var header = new TableRow();
        AddHead(header, "Return #");
        AddHead(header, "Date / Time");
        AddHead(header, "Customer");
        AddHead(header, "User");
        AddHead(header, "Reverses");
        AddHead(header, "Reason");
        AddHead(header, "Refunded", right: true);
        headerGroup.Rows.Add(header);
        table.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();
        // There is no empty-table placeholder here; the caller only builds this table when the
        // list has rows.
        foreach (var r in rows)
        {
            var row = new TableRow();
            row.Cells.Add(Cell(r.Reference ?? "—"));
            row.Cells.Add(Cell(r.Datetime ?? "—", brush: Muted));
            row.Cells.Add(Cell(OrDash(r.Customer)));
            row.Cells.Add(Cell(string.IsNullOrWhiteSpace(r.UserName) ? "—" : r.UserName, brush: Muted));
            row.Cells.Add(Cell(r.SaleReference ?? "—", brush: Muted));
            row.Cells.Add(Cell(TitleReason(r.Reason), brush: Muted));
            row.Cells.Add(Cell(PesoNeg(r.Amount), right: true, bold: true, brush: Bad));
            bodyGroup.Rows.Add(row);
        }
        table.RowGroups.Add(bodyGroup);

        var footGroup = new TableRowGroup();
        var total = new TableRow();
        // Singular "return" for exactly one row, plural otherwise, e.g. "TOTAL REFUNDED  (3
        // returns)".
        var label = $"TOTAL REFUNDED  ({rows.Count} return{(rows.Count == 1 ? "" : "s")})";
        total.Cells.Add(new TableCell(Para(label, bold: true, align: TextAlignment.Right))
        {
            ColumnSpan = 6,
            Padding = new Thickness(4, 6, 4, 4),
            BorderBrush = Ink, BorderThickness = new Thickness(0, 1, 0, 0)
        });
        // PesoNeg takes the absolute value of the sum and always adds the minus sign, so a stored
        // 1500 or -1500 both print as "−₱1,500.00".
        total.Cells.Add(new TableCell(Para(PesoNeg(rows.Sum(r => r.Amount)), bold: true, align: TextAlignment.Right, brush: Bad))
        {
            Padding = new Thickness(4, 6, 4, 4),
            BorderBrush = Ink, BorderThickness = new Thickness(0, 1, 0, 0)
        });
        footGroup.Rows.Add(total);
        table.RowGroups.Add(footGroup);

        return table;
    }

    private static Table ArPaymentsTable(SalesPrintData data)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 0), FontSize = 9.5 };
        // Six columns matching the six headers; Customer gets the widest share.
        foreach (var w in new[] { 0.85, 0.85, 2.4, 1.4, 0.8, 1.1 })
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
        }
        var headerGroup = new TableRowGroup();
        var header = new TableRow();
        AddHead(header, "Reference");
        AddHead(header, "Date");
        AddHead(header, "Customer");
        AddHead(header, "Applied To");
        AddHead(header, "Method");
        AddHead(header, "Amount", right: true);
        headerGroup.Rows.Add(header);
        table.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();
        foreach (var p in data.ArPayments)
        {
            var row = new TableRow();
            row.Cells.Add(Cell(p.Reference ?? "—"));
            row.Cells.Add(Cell(p.Datetime ?? "—", brush: Muted));
            row.Cells.Add(Cell(OrDash(p.Customer)));
            row.Cells.Add(Cell(p.AppliedTo ?? "—", brush: Muted));
            // The null-forgiving operator is safe here because the whitespace check has already
            // ruled out null.
            row.Cells.Add(Cell(string.IsNullOrWhiteSpace(p.Method) ? "—" : p.Method!, brush: Muted));
            row.Cells.Add(Cell(Peso(p.Amount), right: true, bold: true));
            bodyGroup.Rows.Add(row);
        }
        table.RowGroups.Add(bodyGroup);

        var footGroup = new TableRowGroup();
        var total = new TableRow();
        var label = $"TOTAL  ({data.ArPayments.Count} payment{(data.ArPayments.Count == 1 ? "" : "s")})";
        // Spans the first five columns so the summed amount lands under Amount.
        total.Cells.Add(new TableCell(Para(label, bold: true, align: TextAlignment.Right))
        {
            ColumnSpan = 5,
            Padding = new Thickness(4, 6, 4, 4),
            BorderBrush = Ink, BorderThickness = new Thickness(0, 1, 0, 0)
        });
        total.Cells.Add(new TableCell(Para(Peso(data.ArPayments.Sum(p => p.Amount)), bold: true, align: TextAlignment.Right))
        {
            Padding = new Thickness(4, 6, 4, 4),
            BorderBrush = Ink, BorderThickness = new Thickness(0, 1, 0, 0)
        });
        footGroup.Rows.Add(total);
        table.RowGroups.Add(footGroup);

        return table;
    }

    /// <summary>
    /// Two-column label/value table with a single row group. SumRow and SumRowValuePara append to
    /// RowGroups[0], so that group must exist before either is called.
    /// </summary>
    private static Table SummaryTable()
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 0) };
        table.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.6, GridUnitType.Star) });
        table.RowGroups.Add(new TableRowGroup());
        return table;
    }

    private static void SumRow(Table table, string label, string value, bool bold = false, bool topBorder = false,
        Brush? labelBrush = null, Brush? valueBrush = null)
    {
        // The top border draws a thin black line over both cells, used to mark TOTAL and NET
        // PROFIT rows.
        var border = topBorder ? new Thickness(0, 1, 0, 0) : new Thickness(0);
        var row = new TableRow();
        row.Cells.Add(new TableCell(Para(label, bold: bold, brush: labelBrush))
        {
            Padding = new Thickness(0, 3, 4, 3),
            BorderBrush = Ink, BorderThickness = border
        });
        row.Cells.Add(new TableCell(Para(value, bold: bold, align: TextAlignment.Right, brush: valueBrush))
        {
            Padding = new Thickness(4, 3, 0, 3),
            BorderBrush = Ink, BorderThickness = border
        });
        table.RowGroups[0].Rows.Add(row);
    }

    /// <summary>Summary row whose value cell holds a marked-up paragraph (count + breakdown, amount + %).</summary>
    private static void SumRowValuePara(Table table, string label, Paragraph valuePara)
    {
        var row = new TableRow();
        row.Cells.Add(new TableCell(Para(label))
        {
            Padding = new Thickness(0, 3, 4, 3)
        });
        // Overwrites the caller's alignment and margin, so value paragraphs are always
        // right-aligned and flush in their cell.
        valuePara.TextAlignment = TextAlignment.Right;
        valuePara.Margin = new Thickness(0);
        row.Cells.Add(new TableCell(valuePara)
        {
            Padding = new Thickness(4, 3, 0, 3)
        });
        table.RowGroups[0].Rows.Add(row);
    }

    private static Paragraph TransactionCountPara(SalesPrintData d)
    {
        var s = d.Summary;
        var m = d.Modules;
        // Only enabled modules count toward the total. For example, 12 invoices and 30 POS with
        // the other modules off gives "42   (12 invoices - 30 POS)".
        var total = (m.Invoices ? s.NoOfInvoices : 0) + (m.Pos ? s.NoOfPos : 0)
                  + (m.Pharmacy ? s.NoOfDispensing : 0) + (m.Abc ? s.NoOfAbc : 0);
        var bits = new List<string>();
        if (m.Invoices) bits.Add($"{s.NoOfInvoices} invoices");
        if (m.Pos) bits.Add($"{s.NoOfPos} POS");
        if (m.Pharmacy) bits.Add($"{s.NoOfDispensing} dispensing");
        if (m.Abc) bits.Add($"{s.NoOfAbc} ABC");

        var p = new Paragraph { Margin = new Thickness(0), TextAlignment = TextAlignment.Right };
        // Invariant "N0" adds group separators, e.g. 1234 becomes "1,234".
        p.Inlines.Add(new Run(total.ToString("N0", CultureInfo.InvariantCulture)));
        if (bits.Count > 0)
        {
            // The breakdown is skipped when no module is enabled, leaving just the total.
            p.Inlines.Add(new Run($"   ({string.Join(" - ", bits)})") { Foreground = Muted, FontSize = 9 });
        }
        return p;
    }

    private static Paragraph AmountPctPara(string amountText, double pct)
    {
        var p = new Paragraph { Margin = new Thickness(0), TextAlignment = TextAlignment.Right };
        p.Inlines.Add(new Run(amountText));
        // "0.#" keeps at most one decimal and drops a trailing zero: 12.34 becomes "12.3", and
        // 25.0 becomes "25".
        p.Inlines.Add(new Run("  (" + pct.ToString("0.#", CultureInfo.InvariantCulture) + "%)")
        { Foreground = Muted, FontSize = 9 });
        return p;
    }

    private static IEnumerable<(string Label, decimal Value)> RevenueSources(SalesPrintData d)
    {
        var b = d.Summary.Breakdown;
        var m = d.Modules;
        // The AR label is longer on the basic plan, where no percentage follows it.
        if (m.Invoices) yield return (d.HasAdvancedReports ? "AR Payments" : "AR Payments (Invoice collections)", b.ArCollections);
        if (m.Pos) yield return ("POS Sales", b.Pos);
        if (m.Pharmacy) yield return ("Pharmacy Dispensing", b.Dispensing);
        if (m.Abc) yield return ("ABC Clinic", b.Abc);
    }

    /// <summary>
    /// Header cell: bold text with a black bottom rule, left-aligned unless right is set for amount
    /// columns.
    /// </summary>
    private static void AddHead(TableRow row, string text, bool right = false)
    {
        row.Cells.Add(new TableCell(Para(text, bold: true, align: right ? TextAlignment.Right : TextAlignment.Left))
        {
            Padding = new Thickness(4, 4, 4, 6),
            BorderBrush = Ink, BorderThickness = new Thickness(0, 0, 0, 1)
        });
    }

    /// <summary>
    /// Body cell: left-aligned unless right is set, with a light silver bottom rule between rows.
    /// </summary>
    private static TableCell Cell(string text, bool right = false, bool bold = false, Brush? brush = null) =>
        new(Para(text, bold: bold, align: right ? TextAlignment.Right : TextAlignment.Left, brush: brush))
        {
            Padding = new Thickness(4, 5, 4, 5),
            BorderBrush = Rule, BorderThickness = new Thickness(0, 0, 0, 1)
        };

    /// <summary>
    /// Total cell: bold, right-aligned, with a black top rule matching the spanning label cell.
    /// </summary>
    private static TableCell FootCell(string text) =>
        new(Para(text, bold: true, align: TextAlignment.Right))
        {
            Padding = new Thickness(4, 6, 4, 4),
            BorderBrush = Ink, BorderThickness = new Thickness(0, 1, 0, 0)
        };

    private static string SalesPeriodText(SalesPrintData d) => DateStr(d.From) + " — " + DateStr(d.To);

    /// <summary>
    /// Parses with the invariant culture and formats as "MMM d, yyyy". Text that can't be parsed is
    /// returned unchanged, and null becomes an empty string.
    /// </summary>
    private static string DateStr(string? iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("MMM d, yyyy", CultureInfo.InvariantCulture) : iso ?? "";

    /// <summary>
    /// Invariant "N2" always gives two decimals and comma grouping, e.g. 1234.5 becomes
    /// "₱1,234.50".
    /// </summary>
    private static string Peso(decimal v) => "₱" + v.ToString("N2", CultureInfo.InvariantCulture);
    /// <summary>
    /// Uses the absolute value and always adds a minus sign (U+2212) before the peso sign, whatever
    /// the input's sign.
    /// </summary>
    private static string PesoNeg(decimal v) => "−₱" + Math.Abs(v).ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank or null text becomes an em dash; other text is trimmed.
    /// </summary>
    private static string OrDash(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s.Trim();

    private static string TitleReason(string? r)
    {
        if (string.IsNullOrWhiteSpace(r)) return "—";
        // Underscores become spaces and empty pieces are dropped, so w[0] always exists. Each word
        // is then capitalised, e.g. "out_of_stock" becomes "Out Of Stock".
        var words = r.Trim().Replace('_', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", words.Select(w => char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces. Null or unknown source types fall back to the
    /// muted grey.
    /// </summary>
    private static Brush SourceBrush(string? type) => type?.Trim().ToLowerInvariant() switch
    {
        "pos" => Brushes.SlateBlue,
        "payment" => Brushes.SteelBlue,
        "dispensing" => Brushes.SeaGreen,
        "abc" => Brushes.Firebrick,
        _ => Muted
    };

    /// <summary>
    /// Matching ignores case and surrounding spaces: paid is green, partial is orange, and anything
    /// else is red.
    /// </summary>
    private static Brush PaymentStatusBrush(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "paid" => Good,
        "partial" => Warn,
        _ => Bad
    };
}
