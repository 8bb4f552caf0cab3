using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.Services;

/// <summary>
/// Prints a managerial report to the printer chosen in the Windows print dialog. The report is
/// built as a <see cref="FlowDocument"/> and pushed through the WPF print stack. Page geometry
/// comes from the chosen printer's printable area.
/// </summary>
public static partial class ReportPrinter
{
    /// <summary>Opens the Windows print dialog and prints the report. Returns a user-facing status line.</summary>
    public static string Print(PrintableReport report, string companyName, string branchName, string generatedBy)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
        {
            return "Print cancelled.";
        }

        // The page size must come from the dialog after it has closed, because it reflects the
        // printer and paper chosen there.
        var doc = BuildDocument(report, companyName, branchName, generatedBy,
            dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);

        // Lay each table row out as its own block so a row is never split across pages.
        KeepRowsTogether(doc);

        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, report.ReportTitle);
        // The count is of data rows only, so the header, the empty-report placeholder and the
        // total row are never included.
        return $"Printed {report.Rows.Count} row(s).";
    }

    private static FlowDocument BuildDocument(PrintableReport report, string companyName, string branchName,
        string generatedBy, double pageWidth, double pageHeight)
    {
        var doc = new FlowDocument
        {
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            PagePadding = new Thickness(48),
            ColumnWidth = double.PositiveInfinity,   // single column — reports don't flow in newspaper columns
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10.5,
            Foreground = Ink
        };

        // ---- Header --------------------------------------------------------
        if (!string.IsNullOrWhiteSpace(companyName))
        {
            // Upper-casing is culture-invariant, so the header comes out the same on any system
            // locale.
            doc.Blocks.Add(Centered(companyName.ToUpperInvariant(), 15, FontWeights.Bold));
        }
        doc.Blocks.Add(Centered(report.ReportTitle, 12, FontWeights.Bold, new Thickness(0, 2, 0, 0)));

        if (!string.IsNullOrWhiteSpace(report.PeriodText))
        {
            doc.Blocks.Add(Centered(report.PeriodText, 9.5, FontWeights.Normal, new Thickness(0, 2, 0, 0), Muted));
        }
        if (!string.IsNullOrWhiteSpace(branchName))
        {
            doc.Blocks.Add(Centered("Branch: " + branchName, 9.5, FontWeights.Normal, new Thickness(0, 1, 0, 0), Muted));
        }
        doc.Blocks.Add(HeavyRule());

        // ---- Summary -------------------------------------------------------
        // Batch report has a bespoke "PRODUCT | LOT NO. / EXPIRY" panel plus a
        // quantity-reconciliation strip ("Received − Total Distributed = Remaining").
        // Anything else falls back to the generic key/value table built from
        // Summary pairs.
        var batch = report.BatchSummary;
        if (batch is not null)
        {
            doc.Blocks.Add(SectionTitle("SUMMARY"));
            foreach (var block in BatchSummaryBlocks(batch))
            {
                doc.Blocks.Add(block);
            }
        }
        else if (report.Summary.Count > 0)
        {
            doc.Blocks.Add(SectionTitle("SUMMARY"));
            var summaryTable = KvTable();
            foreach (var kv in report.Summary)
            {
                AddKv(summaryTable, kv.Label, kv.Value, bold: kv.Emphasize);
            }
            doc.Blocks.Add(summaryTable);
        }

        // ---- Table ---------------------------------------------------------
        doc.Blocks.Add(SectionTitle(report.TableTitle));
        doc.Blocks.Add(BuildTable(report));

        // ---- Footer --------------------------------------------------------
        var footer = string.Join("  ·  ", new[]
        {
            $"Printed {DateTime.Now:MMM d, yyyy h:mm tt}",
            string.IsNullOrWhiteSpace(generatedBy) ? null : generatedBy,
            string.IsNullOrWhiteSpace(branchName) ? null : branchName
        }.Where(s => !string.IsNullOrWhiteSpace(s)));
        doc.Blocks.Add(Centered(footer, 8.5, FontWeights.Normal, new Thickness(0, 22, 0, 0), Muted));

        return doc;
    }

    private static Table BuildTable(PrintableReport report)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 0), FontSize = 9.5 };
        foreach (var column in report.Columns)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(column.Weight, GridUnitType.Star) });
        }

        // Header row.
        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow();
        foreach (var column in report.Columns)
        {
            headerRow.Cells.Add(HeadCell(column.Header, column.Align));
        }
        headerGroup.Rows.Add(headerRow);
        table.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();
        // The placeholder spans every column. The foreach below then adds nothing, because Rows is
        // empty.
        if (report.Rows.Count == 0)
        {
            var emptyRow = new TableRow();
            emptyRow.Cells.Add(new TableCell(Para("No records for this report.", align: TextAlignment.Left, brush: Muted))
            {
                ColumnSpan = report.Columns.Count,
                Padding = new Thickness(4, 10, 4, 10),
                BorderBrush = Rule,
                BorderThickness = new Thickness(0, 0, 0, 1)
            });
            bodyGroup.Rows.Add(emptyRow);
        }
        foreach (var values in report.Rows)
        {
            var row = new TableRow();
            for (var i = 0; i < report.Columns.Count; i++)
            {
                // Rows that are shorter than the column list are padded with blanks, and any extra
                // values are ignored. The total row is handled the same way.
                var value = i < values.Length ? values[i] : "";
                row.Cells.Add(BodyCell(value, report.Columns[i].Align));
            }
            bodyGroup.Rows.Add(row);
        }
        table.RowGroups.Add(bodyGroup);

        // Total row.
        var totalRow = report.TotalRow;
        // A null or zero-length total row produces no footer group at all.
        if (totalRow is { Length: > 0 })
        {
            var foot = new TableRowGroup();
            var row = new TableRow();
            for (var i = 0; i < report.Columns.Count; i++)
            {
                var value = i < totalRow.Length ? totalRow[i] : "";
                row.Cells.Add(new TableCell(Para(value, bold: true, align: report.Columns[i].Align))
                {
                    Padding = new Thickness(4, 6, 4, 4),
                    BorderBrush = Ink,
                    BorderThickness = new Thickness(0, 1, 0, 0)
                });
            }
            foot.Rows.Add(row);
            table.RowGroups.Add(foot);
        }

        return table;
    }


    private static TableCell HeadCell(string text, TextAlignment align) =>
        new(Para(text, bold: true, align: align))
        {
            Padding = new Thickness(4, 4, 4, 6),
            BorderBrush = Ink,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };

    private static TableCell BodyCell(string text, TextAlignment align) =>
        new(Para(text, bold: false, align: align))
        {
            Padding = new Thickness(4, 5, 4, 5),
            BorderBrush = Rule,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };

    /// <summary>
    /// Replaces every top-level table with a stack of <see cref="BlockUIContainer"/>s, each holding
    /// a single-row grid, so a row is never split across pages. When the table has more than one
    /// row group, the first group is treated as the header and kept together with the first body row.
    /// </summary>
    private static void KeepRowsTogether(FlowDocument doc)
    {
        // ToList takes a snapshot because the loop inserts and removes blocks in doc.Blocks while
        // it runs. Only top-level tables are reached, so a table nested inside a cell or another
        // block stays a table.
        foreach (var table in doc.Blocks.OfType<Table>().ToList())
        {
            // The star widths are copied as they are, so each single-row grid splits the page
            // width in the same proportions. Columns line up across units only because every grid
            // gets the same widths.
            var widths = table.Columns.Select(c => c.Width).ToList();

            // Collect the ordered list of "units" — what we will turn into containers.
            // The header rows ride along with the first body row; every other row is its own unit.
            var groups = table.RowGroups.ToList();
            // With a single row group there is no separate header, so every row becomes its own
            // unit. With several groups, the first group's rows are held back and prepended to the
            // next row that appears.
            var pending = groups.Count > 1 ? groups[0].Rows.ToList() : [];
            var rowUnits = new List<List<TableRow>>();
            // The header group is skipped here only when it actually had rows. If the first group
            // is empty, it is walked again, which adds nothing.
            foreach (var row in groups.Skip(pending.Count > 0 ? 1 : 0).SelectMany(g => g.Rows))
            {
                rowUnits.Add(pending.Append(row).ToList());
                pending = [];
            }
            // If a header has no body row after it, it is still emitted as a unit of its own so
            // that it is not lost.
            if (pending.Count > 0) rowUnits.Add(pending);

            // Capture the original table's text settings BEFORE removing it — otherwise the new
            // per-row containers would fall back to FlowDocument defaults and the table would
            // render with a different font/size than expected.
            var tableFontSize = table.FontSize;
            var tableFontFamily = table.FontFamily;
            var tableForeground = table.Foreground;

            var replacement = rowUnits
                .Select(rows => new BlockUIContainer(RowsGrid(rows, widths))
                {
                    FontSize = tableFontSize,
                    FontFamily = tableFontFamily,
                    Foreground = tableForeground,
                    Margin = new Thickness(0)
                })
                .ToList();

            // An empty table yields no containers at all, so it is dropped rather than left behind
            // as a real table that could split across pages.
            if (replacement.Count == 0)
            {
                doc.Blocks.Remove(table);
                continue;
            }

            // Stack with zero spacing, preserving the original table's outer top/bottom margin.
            replacement[0].Margin = new Thickness(0, table.Margin.Top, 0, 0);
            // This reads back the margin set just above, so a one-unit table keeps both the top
            // and bottom margins of the original table.
            replacement[^1].Margin = new Thickness(0, replacement[^1].Margin.Top, 0, table.Margin.Bottom);
            foreach (var box in replacement)
            {
                // Inserting each box before the same anchor table keeps them in their original
                // order. The table is removed only after every box is in place.
                doc.Blocks.InsertBefore(table, box);
            }
            doc.Blocks.Remove(table);
        }
    }

    /// <summary>
    /// One grid holding the given rows with the table's column widths. Each cell becomes a
    /// bordered element spanning the same columns as the original cell.
    /// </summary>
    private static Grid RowsGrid(List<TableRow> rows, List<GridLength> widths)
    {
        var grid = new Grid();
        foreach (var width in widths) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var col = 0;
            // Row.Cells is copied because CellContent moves the inlines out of the paragraphs in
            // each cell.
            foreach (var cell in rows[rowIndex].Cells.ToList())
            {
                var border = new Border
                {
                    BorderBrush = cell.BorderBrush,
                    BorderThickness = cell.BorderThickness,
                    Padding = cell.Padding,
                    Background = cell.Background,
                    Child = CellContent(cell)
                };
                Grid.SetRow(border, rowIndex);
                Grid.SetColumn(border, col);
                // A ColumnSpan of 0 or less is treated as 1, so the column cursor always moves
                // forward.
                Grid.SetColumnSpan(border, Math.Max(1, cell.ColumnSpan));
                grid.Children.Add(border);
                col += Math.Max(1, cell.ColumnSpan);
            }
        }
        return grid;
    }

    /// <summary>
    /// Content of a table cell: the lone TextBlock when the cell holds one paragraph, or a
    /// StackPanel of TextBlocks when it holds several. Copies the paragraph's alignment, size,
    /// weight, brush, margin and padding so nothing visually changes.
    /// </summary>
    private static UIElement CellContent(TableCell cell)
    {
        // Only Paragraph blocks are carried over; any other block type in a cell is not rendered.
        // A cell with no paragraphs gives an empty StackPanel.
        var paragraphs = cell.Blocks.OfType<Paragraph>().ToList();
        var textBlocks = paragraphs.Select(p =>
        {
            var tb = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = p.TextAlignment,
                FontSize = p.FontSize,
                FontWeight = p.FontWeight,
                Foreground = p.Foreground,
                Margin = p.Margin,
                Padding = p.Padding
            };
            // Inlines have a single parent, so move them over rather than copy.
            var moved = p.Inlines.ToList();
            // The source paragraph is left empty afterwards, so this table cannot be rendered
            // again once it has been converted.
            p.Inlines.Clear();
            tb.Inlines.AddRange(moved);
            return tb;
        }).ToList();

        if (textBlocks.Count == 1)
        {
            return textBlocks[0];
        }
        var stack = new StackPanel();
        foreach (var tb in textBlocks) stack.Children.Add(tb);
        return stack;
    }

    private static Table KvTable()
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 0) };
        table.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.4, GridUnitType.Star) });
        table.RowGroups.Add(new TableRowGroup());
        return table;
    }

    private static void AddKv(Table table, string label, string value, bool bold = false)
    {
        var row = new TableRow();
        row.Cells.Add(new TableCell(Para(label, bold: bold))
        {
            Padding = new Thickness(0, 3, 4, 3)
        });
        row.Cells.Add(new TableCell(Para(value, bold: bold, align: TextAlignment.Right))
        {
            Padding = new Thickness(4, 3, 0, 3)
        });
        table.RowGroups[0].Rows.Add(row);
    }

    /// <summary>
    /// The bespoke Batch Print Summary block: a prominent PRODUCT | LOT NO. / EXPIRY panel,
    /// a supplier + received-date strip, then a quantity-reconciliation grid
    /// (Received − Total Distributed (= N) = Remaining) and an optional check note.
    /// </summary>
    private static IEnumerable<Block> BatchSummaryBlocks(BatchPrintSummary s)
    {
        // An em dash is treated as a value meaning "not set", the same as blank.
        static bool HasValue(string? v) => !string.IsNullOrWhiteSpace(v) && v != "—";

        var edge = new Thickness(0, 1, 0, 1);

        // Headline panel — the batch's identity. Highest-scan-priority element on the page.
        var identity = new Table { CellSpacing = 0, Margin = new Thickness(0, 8, 0, 8) };
        identity.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        // These are fixed device-independent widths (1/96 inch), so the lot and expiry boxes stay
        // the same size whatever the page width. The product column takes the rest.
        identity.Columns.Add(new TableColumn { Width = new GridLength(110) });
        identity.Columns.Add(new TableColumn { Width = new GridLength(140) });
        identity.RowGroups.Add(new TableRowGroup());

        var identityRow = new TableRow();
        var productCell = new TableCell { Padding = new Thickness(0, 0, 12, 0) };
        productCell.Blocks.Add(Eyebrow("PRODUCT"));
        productCell.Blocks.Add(WithSize(Para(s.Product, bold: true), 15));
        productCell.Blocks.Add(WithSize(Para("Generic: " + s.Generic, brush: Muted), 9));
        identityRow.Cells.Add(productCell);

        // This spans the two fixed columns and is left open at the bottom, so together with the
        // expiry row it forms one outlined box.
        var lotCell = new TableCell
        {
            ColumnSpan = 2,
            Padding = new Thickness(8, 6, 8, 4),
            BorderBrush = Ink,
            BorderThickness = new Thickness(1, 1, 1, 0)
        };
        lotCell.Blocks.Add(Eyebrow("LOT NO."));
        lotCell.Blocks.Add(WithSize(Para(s.Lot, bold: true), 12));
        identityRow.Cells.Add(lotCell);

        var expiryRow = new TableRow();
        // Blank spacer under the product cell.
        expiryRow.Cells.Add(new TableCell(new Paragraph { Margin = new Thickness(0), FontSize = 1 }));
        expiryRow.Cells.Add(new TableCell(WithSize(Para("Expiry", brush: Muted), 9))
        {
            Padding = new Thickness(8, 4, 4, 6),
            BorderBrush = Ink,
            BorderThickness = new Thickness(1, 0, 0, 1)
        });
        expiryRow.Cells.Add(new TableCell(WithSize(Para(s.Expiry, align: TextAlignment.Right), 9))
        {
            Padding = new Thickness(4, 4, 8, 6),
            BorderBrush = Ink,
            BorderThickness = new Thickness(0, 0, 1, 1)
        });

        identity.RowGroups[0].Rows.Add(identityRow);
        identity.RowGroups[0].Rows.Add(expiryRow);
        yield return identity;

        // Secondary strip — supplier / received date.
        if (HasValue(s.Supplier) || HasValue(s.ReceivedDate))
        {
            var strip = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 10), FontSize = 9.5 };
            foreach (var w in new[] { 0.8, 1.6, 1.0, 1.0 })
            {
                strip.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
            }
            var sRow = new TableRow();
            sRow.Cells.Add(StripCell("Supplier", TextAlignment.Left, new Thickness(0, 5, 4, 5), edge, muted: true));
            sRow.Cells.Add(StripCell(s.Supplier, TextAlignment.Right, new Thickness(4, 5, 10, 5), edge, muted: false));
            // Only this cell draws a left border, which separates the supplier half of the strip
            // from the received-date half.
            sRow.Cells.Add(StripCell("Received Date", TextAlignment.Left, new Thickness(10, 5, 4, 5),
                new Thickness(1, 1, 0, 1), muted: true));
            sRow.Cells.Add(StripCell(s.ReceivedDate, TextAlignment.Right, new Thickness(4, 5, 0, 5), edge, muted: false));
            strip.RowGroups.Add(new TableRowGroup());
            strip.RowGroups[0].Rows.Add(sRow);
            yield return strip;
        }

        // Hero section label for the recon block.
        yield return Eyebrow("QUANTITY RECONCILIATION");

        // Reconciliation grid: Received − Total Distributed (= N) = Remaining.
        var recon = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var w in new[] { 1.0, 0.0, 1.0, 0.0, 1.0 })
        {
            // Zero is used as a marker for the narrow 30-unit operator columns; every other value
            // is a star weight.
            recon.Columns.Add(new TableColumn { Width = w == 0 ? new GridLength(30) : new GridLength(w, GridUnitType.Star) });
        }
        var heavy = new Thickness(0, 1, 0, 1);
        var rRow = new TableRow();
        rRow.Cells.Add(ReconCell("Received", s.Received, null, new Thickness(1, 1, 0, 1)));
        rRow.Cells.Add(ReconOp("−", heavy));
        rRow.Cells.Add(ReconCell("Total Distributed", s.Distributed, s.DistributionCount, heavy, highlight: true));
        rRow.Cells.Add(ReconOp("=", heavy));
        rRow.Cells.Add(ReconCell("Remaining", s.Remaining, null, new Thickness(0, 1, 1, 1)));
        recon.RowGroups.Add(new TableRowGroup());
        recon.RowGroups[0].Rows.Add(rRow);
        yield return recon;

        // Check note (when there's a discrepancy to flag).
        if (s.CheckNote is not null)
        {
            // The CHECK marker goes through the badge markup in Para, so it prints as an inline
            // red badge.
            var note = WithSize(Para("[[CHECK]]  " + s.CheckNote, align: TextAlignment.Left), 9);
            note.Margin = new Thickness(0, 6, 0, 0);
            yield return note;
        }
    }

    private static Paragraph Eyebrow(string text) => new(new Run(text))
    {
        FontSize = 7.5,
        FontWeight = FontWeights.Bold,
        Foreground = Muted,
        Margin = new Thickness(0, 0, 0, 2)
    };
    private static Paragraph WithSize(Paragraph p, double size) { p.FontSize = size; return p; }

    private static TableCell StripCell(string? text, TextAlignment align, Thickness pad, Thickness border, bool muted) =>
        new(Para(text, bold: false, align: align, brush: muted ? Muted : Ink))
        {
            Padding = pad,
            BorderBrush = Rule,
            BorderThickness = border
        };

    private static TableCell ReconCell(string label, string value, string? sub, Thickness border, bool highlight = false)
    {
        var cell = new TableCell
        {
            Padding = new Thickness(10, 7, 10, 7),
            BorderBrush = Ink,
            BorderThickness = border,
            Background = highlight ? Tint : null
        };
        cell.Blocks.Add(WithSize(Para(label, bold: highlight, brush: highlight ? Ink : Muted), 9));
        cell.Blocks.Add(WithSize(Para(value, bold: true), 15));
        if (sub is not null) cell.Blocks.Add(WithSize(Para(sub, brush: Muted), 8.5));
        return cell;
    }

    private static TableCell ReconOp(string text, Thickness border) => new(WithSize(Para(text, align: TextAlignment.Center, brush: Muted), 14))
    {
        Padding = new Thickness(0, 14, 0, 0),    // sit roughly mid-row, between the cells
        BorderBrush = Ink,
        BorderThickness = border
    };

    // Light grey fill used by the highlighted recon cell.
    private static readonly Brush Tint = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEE, 0xEE, 0xEE));

    // ---- Low-level text helpers --------------------------------------------

    private static readonly Brush Ink = Brushes.Black;
    private static readonly Brush Muted = Brushes.Gray;
    private static readonly Brush Rule = Brushes.Silver;
    private static readonly Brush Good = Brushes.SeaGreen;
    private static readonly Brush Warn = Brushes.DarkOrange;
    private static readonly Brush Bad = Brushes.Firebrick;

    /// <summary>
    /// Marked-up status text: <c>[[STICKER]]</c> same-line badge, rendered as an inline badge.
    /// </summary>
    private static readonly Regex BadgeMarkup = new(@"\[\[(.+?)\]\]", RegexOptions.Compiled);
    private static readonly Brush BadgeFill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFE, 0xE2, 0xE2));

    /// <summary>
    /// Builds a paragraph from display text. Handles:
    /// <list type="bullet">
    ///   <item>"\n" line breaks — every line after the first renders smaller and muted,</item>
    ///   <item>"[[STICKER]]" same-line badges.</item>
    /// </list>
    /// </summary>
    private static Paragraph Para(string? text, bool bold = false, TextAlignment align = TextAlignment.Left,
        Brush? brush = null)
    {
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0),
            TextAlignment = align,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Foreground = brush ?? Ink
        };

        // A null text becomes one empty line, so the paragraph always gets at least one Run.
        var lines = (text ?? "").Split('\n');
        AddMarkedUp(paragraph, lines[0], sub: false);
        foreach (var line in lines.Skip(1))
        {
            paragraph.Inlines.Add(new LineBreak());
            AddMarkedUp(paragraph, line, sub: true);
        }
        return paragraph;
    }

    /// <summary>Splits a single physical line on "[[...]]" badge markup; sub lines render muted and smaller.</summary>
    private static void AddMarkedUp(Paragraph p, string line, bool sub)
    {
        int last = 0;
        foreach (Match m in BadgeMarkup.Matches(line))
        {
            if (m.Index > last) p.Inlines.Add(TextRun(line[last..m.Index], sub));
            // The label is padded with spaces so the badge fill extends a little beyond the text.
            p.Inlines.Add(new Run($" {m.Groups[1].Value} ")
            {
                FontSize = 7.5, FontWeight = FontWeights.Bold, Foreground = Bad, Background = BadgeFill
            });
            // The match is non-greedy, so "[[A]] x [[B]]" gives two separate badges instead of one
            // spanning badge.
            last = m.Index + m.Length;
        }
        // An empty line, or a line with no badge, still adds one Run. Trailing text after the last
        // badge is kept. A line made up only of badges adds no trailing Run.
        if (last < line.Length || last == 0) p.Inlines.Add(TextRun(line[last..], sub));
    }

    private static Run TextRun(string text, bool sub) => sub
        ? new Run(text) { FontSize = 8, Foreground = Muted, FontWeight = FontWeights.Normal }
        : new Run(text);

    private static Paragraph Centered(string text, double size, FontWeight weight, Thickness? margin = null,
        Brush? brush = null) => new(new Run(text))
    {
        TextAlignment = TextAlignment.Center,
        FontSize = size,
        FontWeight = weight,
        Foreground = brush ?? Ink,
        Margin = margin ?? new Thickness(0)
    };

    private static Paragraph SectionTitle(string text) => new(new Run(text))
    {
        FontSize = 10.5,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 16, 0, 2),
        Padding = new Thickness(0, 0, 0, 4),
        BorderBrush = Rule,
        BorderThickness = new Thickness(0, 0, 0, 1)
    };

    /// <summary>
    /// A 2-unit black bar is used because a paragraph border alone would only give a hairline.
    /// </summary>
    private static BlockUIContainer HeavyRule() => new(new System.Windows.Controls.Border
    {
        Height = 2,
        Background = Ink
    }) { Margin = new Thickness(0, 8, 0, 0) };
}
