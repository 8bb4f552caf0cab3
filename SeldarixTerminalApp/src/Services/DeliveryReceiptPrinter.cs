/*
 * Builds a delivery receipt as a WPF FlowDocument from a receipt model and prints it on the
 * Windows queue named by a printer profile. Print checks that a printer is assigned and hands Send
 * a build callback. Send resolves the queue, reads the printable area from a PrintDialog bound to
 * it, builds the document at that size, and spools the paginated result as one job. BuildDocument
 * stacks blocks top to bottom in a fixed order: letterhead, info band, items, totals, then
 * optional returns and notice, then signatures and footer. All fonts and brushes are shared
 * statics, and several helpers are internal, so other code in the assembly can reuse them.
 */
namespace Seldarix.Terminal.App.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using Seldarix.Terminal.Core.Documents;
using Seldarix.Terminal.Core.Printing;

using MediaBrush = System.Windows.Media.Brush;

public class DeliveryReceiptPrinter : IDeliveryReceiptPrinter
{
    /// <summary>
    /// Each font string is a comma-separated fallback list, and WPF renders with the first family
    /// in it that is installed.
    /// </summary>
    private static readonly FontFamily Sans = new("IBM Plex Sans, Segoe UI, Arial");
    private static readonly FontFamily Serif = new("Georgia, Times New Roman");
    /// <summary>
    /// Every brush comes from Rgb, which freezes it, so one static instance can be shared by every
    /// document built here.
    /// </summary>
    private static readonly MediaBrush Ink = Rgb(26, 26, 26);
    internal static readonly MediaBrush Micro = Rgb(138, 138, 138);
    private static readonly MediaBrush Soft = Rgb(85, 85, 85);
    private static readonly MediaBrush BodyGrey = Rgb(51, 51, 51);
    private static readonly MediaBrush RowLine = Rgb(207, 207, 207);
    private static readonly MediaBrush BoxLine = Rgb(224, 224, 224);
    private static readonly MediaBrush FootGrey = Rgb(136, 136, 136);
    /// <summary>
    /// SplitEmphasis bolds these phrases inside the disclaimer body. Matching is ordinal and
    /// case-sensitive, so the body must contain them exactly as written to be emphasised.
    /// </summary>
    private static readonly string[] NoticeEmphasis =
    [
        "not a BIR-registered Official Receipt or Sales Invoice",
        "no receipt, no return"
    ];

    public void Print(DeliveryReceiptModel model, PrinterProfile profile)
    {
        // Fails before any print server or queue is touched. The message uses the profile's label
        // rather than the missing printer name.
        if (string.IsNullOrWhiteSpace(profile.WindowsPrinter))
            throw new InvalidOperationException(
                $"\"{profile.Label}\" has no Windows printer assigned.");

        // The build step is passed as a lambda so that the page size comes from the resolved queue
        // rather than from fixed values. The job name is the fixed prefix followed by the order
        // number.
        Send(profile, "Delivery Receipt " + model.OrderNo,
            (width, height) => BuildDocument(model, width, height));
    }

    /// <summary>Lays out a document for the profile's printer and spools it as one job.</summary>
    internal static void Send(PrinterProfile profile, string jobName, Func<double, double, FlowDocument> build)
    {
        using LocalPrintServer server = new();
        // The local print server is disposed when Send returns, after the job has been handed to
        // the dialog.
        PrintQueue queue = PrintQueueLocator.Resolve(
            server, profile.WindowsPrinter);

        // The dialog is never shown. It is used only to read the printable area of the assigned
        // queue and to submit the job.
        PrintDialog dialog = new() { PrintQueue = queue };
        // The dimensions are in WPF device-independent units of 1/96 inch, and they become the
        // document's PageWidth and PageHeight.
        FlowDocument document = build(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        // FlowDocument implements IDocumentPaginatorSource, and its paginator breaks the flow
        // content into pages of the size set in BuildDocument.
        dialog.PrintDocument(
            ((IDocumentPaginatorSource)document).DocumentPaginator,
            jobName);
    }

    private static FlowDocument BuildDocument(
        DeliveryReceiptModel m, double pageWidth, double pageHeight)
    {
        // An infinite ColumnWidth keeps the content in one full-width column; without it
        // FlowDocument would split each page into several columns. PagePadding is 40 left, 40 top,
        // 30 right and 30 bottom.
        FlowDocument doc = new()
        {
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            PagePadding = new Thickness(40, 40, 30, 30),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = Sans,
            FontSize = 11.5,
            Foreground = Ink
        };

        AddLetterhead(doc, m);
        AddInfoBand(doc, m);
        doc.Blocks.Add(ItemsTable(m.Items));
        doc.Blocks.Add(TotalsTable(m.Totals));
        // The returns section and the notice are added only when the model's flags ask for them.
        // Their place between the totals and the signatures is fixed by this order.
        if (m.HasReturns) AddReturnsSection(doc, m);
        if (m.ShowBirNotice) AddTrustNotice(doc, m);
        doc.Blocks.Add(SignaturesTable(m));
        AddFooter(doc, m);

        return doc;
    }

    /// <summary>
    /// Chooses one of two header styles. A plain centred title is used when ShowHeader is false;
    /// otherwise a two-column masthead with the business name and a stacked wordmark is drawn.
    /// </summary>
    private static void AddLetterhead(FlowDocument doc, DeliveryReceiptModel m)
    {
        if (!m.ShowHeader)
        {
            // The title is upper-cased and then letter-spaced with ordinary spaces, so a title of
            // "Receipt" prints as "R E C E I P T".
            doc.Blocks.Add(new Paragraph(new Run(Tracked(
                m.Title.ToUpperInvariant())))
            {
                FontFamily = Serif,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0)
            });
            doc.Blocks.Add(ThickRule());
            return;
        }

        // With star widths of 2.4 and 1, the name column gets 2.4/3.4, about 71% of the page
        // width, and the wordmark gets the remaining 29%.
        Table masthead = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(0)
        };
        masthead.Columns.Add(new TableColumn
        {
            Width = new GridLength(2.4, GridUnitType.Star)
        });
        masthead.Columns.Add(new TableColumn
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        TableCell left = new() { Padding = new Thickness(0) };
        // LineHeight equals the font size, which keeps the large name tight against the contact
        // line below it.
        left.Blocks.Add(new Paragraph(new Run(m.HeaderName))
        {
            FontFamily = Serif,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0),
            LineHeight = 22
        });

        // The contact line is left out entirely when it is null, empty or whitespace.
        if (!string.IsNullOrWhiteSpace(m.HeaderContact))
        {
            left.Blocks.Add(new Paragraph(new Run(m.HeaderContact))
            {
                FontSize = 10.5,
                Foreground = Soft,
                Margin = new Thickness(0, 2, 0, 0),
                LineHeight = 12
            });
        }

        TableCell right = new() { Padding = new Thickness(0) };
        right.Blocks.Add(WordmarkLine("DELIVERY"));
        right.Blocks.Add(WordmarkLine("RECEIPT"));

        TableRow row = new();
        row.Cells.Add(left);
        row.Cells.Add(right);
        // RowGroups[0] is the group added on the line before; it is the table's only group.
        masthead.RowGroups.Add(new TableRowGroup());
        masthead.RowGroups[0].Rows.Add(row);

        doc.Blocks.Add(masthead);
        doc.Blocks.Add(HeaderRule());
    }

    /// <summary>
    /// Letters are separated by thin spaces (U+2009). A LineHeight of 12 under a 15-unit font
    /// stacks the two wordmark lines closely.
    /// </summary>
    private static Paragraph WordmarkLine(string text) => new(
        new Run(Tracked(text, "\u2009")))
    {
        FontFamily = Serif,
        FontSize = 15,
        TextAlignment = TextAlignment.Right,
        Margin = new Thickness(0),
        LineHeight = 12
    };

    /// <summary>
    /// An empty paragraph with FontSize and LineHeight of 1 shows only its 1-unit bottom border,
    /// giving a horizontal rule 4 units below the masthead.
    /// </summary>
    private static Paragraph HeaderRule() => new()
    {
        Margin = new Thickness(0, 4, 0, 0),
        Padding = new Thickness(0),
        FontSize = 1,
        LineHeight = 1,
        BorderBrush = Ink,
        BorderThickness = new Thickness(0, 0, 0, 1)
    };

    /// <summary>
    /// One label/value row of the transaction block; Bold sets the weight of the value.
    /// </summary>
    private readonly record struct MetaField(
        string Label, string Value, bool Bold);

    /// <summary>
    /// Two equal star columns. The left cell's 24-unit right padding and the right cell's 64-unit
    /// left padding keep the customer text and the transaction rows apart.
    /// </summary>
    private static void AddInfoBand(FlowDocument doc, DeliveryReceiptModel m)
    {
        Table band = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 12, 0, 0)
        };
        band.Columns.Add(new TableColumn
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        band.Columns.Add(new TableColumn
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        TableCell left = new()
        {
            Padding = new Thickness(0, 0, 24, 0)
        };
        left.Blocks.Add(SectionHead("DELIVER TO", Micro));
        left.Blocks.Add(new Paragraph(new Run(m.CustomerName))
        {
            FontSize = 11.5,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0),
            LineHeight = 13
        });
        // These optional lines are tested only for null, so an empty string still adds an empty
        // paragraph. They appear in the order ID, address, contact person, email.
        if (m.CustomerIdNumber is { } idNumber)
        {
            left.Blocks.Add(new Paragraph(new Run("ID No: " + idNumber))
            {
                FontSize = 10,
                Foreground = Soft,
                Margin = new Thickness(0, 2, 0, 0),
                LineHeight = 11.5
            });
        }
        if (m.DeliveryAddress is { } addr)
        {
            left.Blocks.Add(new Paragraph(new Run(addr))
            {
                FontSize = 10,
                Foreground = Soft,
                Margin = new Thickness(0, 2, 0, 0),
                LineHeight = 11.5
            });
        }
        if (m.ContactPerson is { } contact)
        {
            left.Blocks.Add(new Paragraph(new Run(contact))
            {
                FontSize = 10,
                Foreground = Soft,
                Margin = new Thickness(0, 1.5, 0, 0),
                LineHeight = 11.5
            });
        }
        if (m.Email is { } email)
        {
            left.Blocks.Add(new Paragraph(new Run(email))
            {
                FontSize = 10,
                Foreground = Soft,
                Margin = new Thickness(0, 1.5, 0, 0),
                LineHeight = 11.5
            });
        }

        TableCell right = new() { Padding = new Thickness(64, 0, 0, 0) };
        right.Blocks.Add(SectionHead("TRANSACTION", Micro));
        right.Blocks.Add(TransactionRows(m));

        TableRow row = new();
        row.Cells.Add(left);
        row.Cells.Add(right);
        band.RowGroups.Add(new TableRowGroup());
        band.RowGroups[0].Rows.Add(row);

        doc.Blocks.Add(band);
    }

    private static Table TransactionRows(DeliveryReceiptModel m)
    {
        // When the method name is blank only the status is shown; otherwise the result reads
        // "<method> — <status>".
        string payment = string.IsNullOrWhiteSpace(m.PaymentMethodName)
            ? m.PaymentStatus
            : m.PaymentMethodName + " — " + m.PaymentStatus;

        // Without an invoice number, the order row uses the model's own order label. With one, the
        // order row is labelled "ORDER NO" and the invoice row below takes the invoice label. Both
        // identifier rows are bold.
        List<MetaField> fields =
        [
            new(
                m.InvoiceNo is null ? m.OrderNoLabel.ToUpperInvariant() : "ORDER NO",
                m.OrderNo,
                true)
        ];
        if (m.InvoiceNo is { } inv)
            fields.Add(new(m.InvoiceNoLabel.ToUpperInvariant(), inv, true));
        // The date and payment rows are always present, while the reference row is added only when
        // PaymentReference is non-null.
        fields.Add(new(m.OrderDateLabel.ToUpperInvariant(), m.OrderDate, false));
        fields.Add(new(m.PaymentLabel.ToUpperInvariant(), payment, false));
        if (m.PaymentReference is { } pref)
            fields.Add(new(m.PaymentReferenceLabel.ToUpperInvariant(), pref, false));

        Table table = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(0)
        };
        // A 0.7:1 split gives labels about 41% of the right-hand cell's width and values about
        // 59%.
        table.Columns.Add(new TableColumn
        {
            Width = new GridLength(0.7, GridUnitType.Star)
        });
        table.Columns.Add(new TableColumn
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        TableRowGroup group = new();
        foreach (MetaField f in fields)
        {
            TableRow row = new();
            // Labels are small, grey and letter-spaced with thin spaces, with 8 units of right
            // padding before the right-aligned value.
            row.Cells.Add(new TableCell(new Paragraph(new Run(
                    Tracked(f.Label, "\u2009")))
                {
                    Margin = new Thickness(0),
                    FontSize = 8,
                    LineHeight = 11.5,
                    Foreground = Micro
                })
                {
                    Padding = new Thickness(0, 1, 8, 1)
                });
            row.Cells.Add(new TableCell(new Paragraph(new Run(f.Value))
                {
                    Margin = new Thickness(0),
                    FontSize = 11,
                    LineHeight = 13,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = f.Bold ? FontWeights.Bold : FontWeights.Normal
                })
                {
                    Padding = new Thickness(0, 1, 0, 1)
                });
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);

        return table;
    }

    /// <summary>
    /// The bottom margin of 6 separates the heading from the first line of its block; the caller
    /// chooses the colour.
    /// </summary>
    internal static Paragraph SectionHead(string text, MediaBrush color) => new(
        new Run(Tracked(text, "\u2009")))
    {
        FontSize = 8.5,
        FontWeight = FontWeights.Bold,
        Foreground = color,
        Margin = new Thickness(0, 0, 0, 6)
    };

    private static Table ItemsTable(IReadOnlyList<DeliveryReceiptItem> items)
    {
        Table table = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 8, 0, 0)
        };

        // The quantity column widens from 0.65 to 0.85 star when any QtyText is longer than 9
        // characters, and a null QtyText counts as length 0. The Count check is there because Max
        // throws on an empty sequence. Example: the five weights sum to 6.45, giving quantity
        // about 10%; with 0.85 they sum to 6.65, giving about 12.8%.
        double qtyWidth = items.Count > 0
            && items.Max(i => i.QtyText?.Length ?? 0) > 9 ? 0.85 : 0.65;
        // The column order here (quantity, product, price, discount, total) must match the order
        // in which cells are added to every row below.
        foreach (double half in (ReadOnlySpan<double>)[qtyWidth, 2.8, 1, 0.9, 1.1])
        {
            table.Columns.Add(new TableColumn
            {
                Width = new GridLength(half, GridUnitType.Star)
            });
        }

        // The header sits in its own row group ahead of the body rows.
        TableRowGroup head = new();
        TableRow headRow = new();
        headRow.Cells.Add(HeadCell("QTY"));
        headRow.Cells.Add(HeadCell("PRODUCT"));
        headRow.Cells.Add(HeadCell("PRICE", true));
        headRow.Cells.Add(HeadCell("DISC", true));
        headRow.Cells.Add(HeadCell("TOTAL", true));
        head.Rows.Add(headRow);
        table.RowGroups.Add(head);

        TableRowGroup body = new();
        foreach (DeliveryReceiptItem it in items)
        {
            TableRow row = new();
            row.Cells.Add(QtyCell(it));
            row.Cells.Add(NameCell(it));
            row.Cells.Add(BodyCell(it.PriceText, true));
            row.Cells.Add(BodyCell(it.DiscText, true));
            row.Cells.Add(TotalCell(it));
            body.Rows.Add(row);
        }
        table.RowGroups.Add(body);

        return table;
    }

    /// <summary>
    /// Quantity is bold at size 12, with 6 units of right padding and a light bottom rule like the
    /// other body cells.
    /// </summary>
    private static TableCell QtyCell(DeliveryReceiptItem it) => new(new Paragraph(
        new Run(it.QtyText) { FontWeight = FontWeights.Bold })
        {
            Margin = new Thickness(0),
            FontSize = 12
        })
    {
        Padding = new Thickness(0, 3, 6, 3),
        BorderBrush = RowLine,
        BorderThickness = new Thickness(0, 0, 0, 1)
    };

    /// <summary>
    /// The variant is appended after a middle dot only when VariantName is non-null. The optional
    /// SubLine is shown under the name, smaller and grey.
    /// </summary>
    private static TableCell NameCell(DeliveryReceiptItem it)
    {
        TableCell cell = new()
        {
            Padding = new Thickness(0, 3, 10, 3),
            BorderBrush = RowLine,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        string name = it.VariantName is null
            ? it.ProductName
            : $"{it.ProductName} · {it.VariantName}";
        cell.Blocks.Add(new Paragraph(
            new Run(name) { FontWeight = FontWeights.SemiBold })
        {
            Margin = new Thickness(0),
            FontSize = 12
        });
        if (it.SubLine is { } line)
        {
            cell.Blocks.Add(new Paragraph(new Run(line))
            {
                Margin = new Thickness(0, 1, 0, 0),
                FontSize = 9.5,
                Foreground = Soft
            });
        }
        return cell;
    }

    /// <summary>
    /// When GrossText is present it is shown struck through above TotalText, and both are
    /// right-aligned. The left padding of 10 separates this cell from the discount column.
    /// </summary>
    private static TableCell TotalCell(DeliveryReceiptItem it)
    {
        TableCell cell = new()
        {
            Padding = new Thickness(10, 3, 0, 3),
            BorderBrush = RowLine,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        if (it.GrossText is { } gross)
        {
            cell.Blocks.Add(new Paragraph(new Run(gross)
                {
                    TextDecorations = TextDecorations.Strikethrough
                })
                {
                    Margin = new Thickness(0),
                    FontSize = 9.5,
                    Foreground = Soft,
                    TextAlignment = TextAlignment.Right
                });
        }
        cell.Blocks.Add(new Paragraph(new Run(it.TotalText))
        {
            Margin = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Right
        });
        return cell;
    }

    /// <summary>
    /// Padding puts the 10-unit gap on the side that faces the neighbouring column: right-aligned
    /// cells pad on the left, left-aligned cells on the right. The top and bottom Ink borders frame
    /// the header row.
    /// </summary>
    internal static TableCell HeadCell(string text, bool right = false) => new(
        new Paragraph(new Run(text))
        {
            Margin = new Thickness(0),
            FontSize = 9,
            FontWeight = FontWeights.Bold,
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left
        })
    {
        Padding = new Thickness(right ? 10 : 0, 6, right ? 0 : 10, 6),
        BorderBrush = Ink,
        BorderThickness = new Thickness(0, 1, 0, 1)
    };

    /// <summary>
    /// Uses the same side rule for padding as HeadCell, with 7 units above and below and a light
    /// bottom rule under each row.
    /// </summary>
    internal static TableCell BodyCell(string text, bool right = false) => new(
        new Paragraph(new Run(text))
        {
            Margin = new Thickness(0),
            FontSize = 11.5,
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left
        })
    {
        Padding = new Thickness(right ? 10 : 0, 7, right ? 0 : 10, 7),
        BorderBrush = RowLine,
        BorderThickness = new Thickness(0, 0, 0, 1)
    };

    /// <summary>
    /// The first column is an empty spacer of 1 star, and the label and value columns take 0.6 and
    /// 0.4, so the totals fill the right half of the page.
    /// </summary>
    private static Table TotalsTable(IReadOnlyList<DeliveryReceiptTotal> totals)
    {
        Table table = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 10, 0, 0)
        };
        table.Columns.Add(new TableColumn
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        table.Columns.Add(new TableColumn
        {
            Width = new GridLength(0.6, GridUnitType.Star)
        });
        table.Columns.Add(new TableColumn
        {
            Width = new GridLength(0.4, GridUnitType.Star)
        });

        TableRowGroup group = new();
        foreach (DeliveryReceiptTotal t in totals)
        {
            (double size, FontWeight weight, double tm, double rt, MediaBrush col)
                = t.Style switch
                {
                    DeliveryReceiptTotalStyle.Grand
                        => (13.0, FontWeights.Bold, 6.0, 1.5, Ink),
                    DeliveryReceiptTotalStyle.Balance
                        => (12.5, FontWeights.Bold, 2.0, 0.0, Ink),
                    DeliveryReceiptTotalStyle.Paid
                        => (11.5, FontWeights.Bold, 3.0, 0.0, Ink),
                    _ => (11.5, FontWeights.Normal, 2.0, 0.0, Soft)
                };
            // The same top border goes on the label and value cells so the rule spans both; the
            // spacer cell has no border, so the rule covers only the right half.
            Thickness ruleTop = new(0, rt, 0, 0);

            TableRow row = new();
            // The empty spacer cell keeps each row's label and value in the second and third
            // columns.
            row.Cells.Add(new TableCell { Padding = new Thickness(0) });
            row.Cells.Add(new TableCell(new Paragraph(new Run(t.Label))
                {
                    Margin = new Thickness(0),
                    FontSize = size,
                    FontWeight = weight,
                    Foreground = col
                })
                {
                    Padding = new Thickness(0, tm, 20, 0),
                    BorderBrush = Ink,
                    BorderThickness = ruleTop
                });
            row.Cells.Add(new TableCell(new Paragraph(new Run(t.Value))
                {
                    Margin = new Thickness(0),
                    FontSize = size,
                    FontWeight = weight,
                    Foreground = col,
                    TextAlignment = TextAlignment.Right
                })
                {
                    Padding = new Thickness(0, tm, 0, 0),
                    BorderBrush = Ink,
                    BorderThickness = ruleTop
                });
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);

        return table;
    }

    /// <summary>
    /// The heading's top border and padding mark the section off. Each return then gets a heading
    /// line, an optional reason/action line and indented item lines, and totals rows close the
    /// section.
    /// </summary>
    private static void AddReturnsSection(FlowDocument doc, DeliveryReceiptModel m)
    {
        doc.Blocks.Add(new Paragraph(new Run("RETURNS AFTER SALE"))
        {
            Margin = new Thickness(0, 20, 0, 6),
            Padding = new Thickness(0, 12, 0, 0),
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = Micro,
            BorderBrush = BoxLine,
            BorderThickness = new Thickness(0, 1, 0, 0)
        });

        foreach (DeliveryReceiptReturn ret in m.Returns)
        {
            // Blank parts are dropped before joining so no stray separator is printed; a return
            // with a number but no date shows only the number.
            Table head = TwoColLine(
                string.Join("  ·  ", new[] { ret.ReturnNo, ret.DateText }
                    .Where(s => !string.IsNullOrWhiteSpace(s))),
                ret.ValueText,
                11, FontWeights.SemiBold, 4);
            doc.Blocks.Add(head);

            string meta = string.Join("  ·  ",
                new[] { ret.ReasonText, ret.CreditActionText }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
            // The meta line is skipped when both ReasonText and CreditActionText are blank.
            if (meta.Length > 0)
            {
                doc.Blocks.Add(new Paragraph(new Run(meta))
                {
                    Margin = new Thickness(0, 1, 0, 0),
                    FontSize = 9.5,
                    Foreground = FootGrey
                });
            }

            foreach (DeliveryReceiptReturnItem line in ret.Items)
            {
                // A left indent of 14 makes TwoColLine print these item lines in grey and offset
                // under their return's heading.
                Table sub = TwoColLine(
                    line.QtyProductText, line.ValueText,
                    10, FontWeights.Normal, 1, 14);
                doc.Blocks.Add(sub);
            }
        }

        // The foot's first column is an empty spacer, and the label and value fill the remaining
        // 1.9 of 3.4 star, so they sit toward the right of the page.
        Table foot = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 8, 0, 0)
        };
        foot.Columns.Add(new TableColumn
        {
            Width = new GridLength(1.5, GridUnitType.Star)
        });
        foot.Columns.Add(new TableColumn
        {
            Width = new GridLength(1.1, GridUnitType.Star)
        });
        foot.Columns.Add(new TableColumn
        {
            Width = new GridLength(0.8, GridUnitType.Star)
        });

        TableRowGroup footGroup = new();
        // Each row is added only when its text is non-null. If both are null, an empty row group
        // is still added to the table.
        if (m.ReturnsTotalText is { } total)
            footGroup.Rows.Add(ReturnsFootRow(
                "Total Returned", total, FontWeights.SemiBold, 11.5));
        if (m.NetAfterReturnsText is { } net)
            footGroup.Rows.Add(ReturnsFootRow(
                "Net After Returns", net, FontWeights.Bold, 12));
        foot.RowGroups.Add(footGroup);

        doc.Blocks.Add(foot);
    }

    /// <summary>
    /// Draws one label/value line in a 3:2 split, with the value right-aligned. Any positive
    /// leftIndent also switches both cells to the grey Soft brush, so indentation and muting always
    /// go together.
    /// </summary>
    internal static Table TwoColLine(
        string label, string value, double size, FontWeight weight,
        double topMargin, double leftIndent = 0)
    {
        Table table = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(leftIndent, topMargin, 0, 0)
        };
        table.Columns.Add(new TableColumn
        {
            Width = new GridLength(3, GridUnitType.Star)
        });
        table.Columns.Add(new TableColumn
        {
            Width = new GridLength(2, GridUnitType.Star)
        });

        TableRowGroup group = new();
        TableRow row = new();
        bool muted = leftIndent > 0;
        row.Cells.Add(new TableCell(new Paragraph(new Run(label))
            {
                Margin = new Thickness(0),
                FontSize = size,
                FontWeight = weight,
                Foreground = muted ? Soft : Ink
            })
        {
            Padding = new Thickness(0, 0, 12, 0)
        });
        row.Cells.Add(new TableCell(new Paragraph(new Run(value))
            {
                Margin = new Thickness(0),
                FontSize = size,
                FontWeight = weight,
                Foreground = muted ? Soft : Ink,
                TextAlignment = TextAlignment.Right
            })
        {
            Padding = new Thickness(12, 0, 0, 0)
        });
        group.Rows.Add(row);
        table.RowGroups.Add(group);

        return table;
    }

    /// <summary>
    /// The collection initializer seeds the row with an empty spacer cell, so the label and value
    /// land in the foot's second and third columns.
    /// </summary>
    private static TableRow ReturnsFootRow(
        string label, string value, FontWeight weight, double size)
    {
        TableRow row = new()
        {
            Cells = { new TableCell { Padding = new Thickness(0) } }
        };
        row.Cells.Add(new TableCell(new Paragraph(new Run(label))
            {
                Margin = new Thickness(0),
                FontSize = size,
                FontWeight = weight,
                TextAlignment = TextAlignment.Right
            })
        {
            Padding = new Thickness(0, 2, 20, 0)
        });
        row.Cells.Add(new TableCell(new Paragraph(new Run(value))
            {
                Margin = new Thickness(0),
                FontSize = size,
                FontWeight = weight,
                TextAlignment = TextAlignment.Right
            })
        {
            Padding = new Thickness(0, 2, 0, 0)
        });
        return row;
    }

    /// <summary>
    /// A one-cell table whose 8-unit left border forms a solid bar beside a 1-unit frame.
    /// KeepWithNext keeps the title on the same page as the body, and KeepTogether stops the body
    /// from splitting across a page break.
    /// </summary>
    private static void AddTrustNotice(FlowDocument doc, DeliveryReceiptModel m)
    {
        Table notice = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 18, 0, 0)
        };
        notice.Columns.Add(new TableColumn
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        TableCell cell = new()
        {
            Padding = new Thickness(12, 4, 12, 4),
            BorderBrush = Ink,
            BorderThickness = new Thickness(8, 1, 1, 1)
        };
        cell.Blocks.Add(new Paragraph(new Run(m.DisclaimerTitle))
        {
            FontFamily = Serif,
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 2),
            KeepWithNext = true
        });

        Paragraph body = new()
        {
            FontSize = 9,
            Foreground = BodyGrey,
            LineHeight = 10.5,
            TextAlignment = TextAlignment.Justify,
            Margin = new Thickness(0),
            KeepTogether = true
        };
        // The body is assembled from consecutive runs, bold where a phrase from NoticeEmphasis was
        // matched and normal elsewhere.
        foreach ((string text, bool emphatic)
            in SplitEmphasis(m.DisclaimerBody, NoticeEmphasis))
        {
            body.Inlines.Add(new Run(text)
            {
                FontWeight = emphatic ? FontWeights.Bold : FontWeights.Normal
            });
        }
        cell.Blocks.Add(body);

        TableRow row = new();
        row.Cells.Add(cell);
        notice.RowGroups.Add(new TableRowGroup());
        notice.RowGroups[0].Rows.Add(row);

        doc.Blocks.Add(notice);
    }

    /// <summary>
    /// From the cursor, finds the earliest occurrence of any phrase and yields the plain text
    /// before it, then the phrase marked emphatic, then resumes just after it. When two phrases
    /// start at the same index, the earlier one in the array wins because the comparison is strict.
    /// An empty body yields nothing. Example: "A no receipt, no return B" yields ("A ", false),
    /// ("no receipt, no return", true), (" B", false).
    /// </summary>
    private static IEnumerable<(string Text, bool Emphatic)> SplitEmphasis(
        string body, string[] phrases)
    {
        int cursor = 0;
        while (cursor < body.Length)
        {
            int bestIdx = -1;
            int bestLen = 0;
            foreach (string p in phrases)
            {
                int idx = body.IndexOf(p, cursor, StringComparison.Ordinal);
                if (idx >= 0 && (bestIdx < 0 || idx < bestIdx))
                {
                    bestIdx = idx;
                    bestLen = p.Length;
                }
            }

            // When no phrase remains, the rest of the body is yielded as one plain segment and the
            // scan ends.
            if (bestIdx < 0)
            {
                yield return (body[cursor..], false);
                break;
            }

            // No empty plain segment is yielded when a phrase starts exactly at the cursor.
            if (bestIdx > cursor)
                yield return (body[cursor..bestIdx], false);
            yield return (body.Substring(bestIdx, bestLen), true);
            cursor = bestIdx + bestLen;
        }
    }

    private static Table SignaturesTable(DeliveryReceiptModel m)
    {
        // Gives "<ReceivedBy> · Cashier", or just "Cashier" when ReceivedBy is blank.
        string receiver = string.Join(" · ",
            new[] { m.ReceivedBy, "Cashier" }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
        // A blank customer name, or the "—" value, prints nothing under the customer's signature
        // line.
        string customer = string.IsNullOrWhiteSpace(m.CustomerName)
                          || m.CustomerName == "—"
            ? "" : m.CustomerName;

        // The 46-unit top margin leaves space above the signature lines.
        Table sig = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 46, 0, 0)
        };
        sig.Columns.Add(new TableColumn
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        sig.Columns.Add(new TableColumn
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        TableRowGroup group = new();
        TableRow row = new();
        row.Cells.Add(SignatureCell(
            "AUTHORISED SIGNATURE", receiver, new Thickness(0, 0, 24, 0)));
        TableCell recvCell = SignatureCell(
            "RECEIVED / TRUSTEE (CUSTOMER)", customer, new Thickness(24, 0, 0, 0));
        // The customer's ID number, when present, is printed again under the name in the
        // customer's signature cell.
        if (m.CustomerIdNumber is { } cid)
        {
            recvCell.Blocks.Add(new Paragraph(new Run("ID No: " + cid))
            {
                Margin = new Thickness(0, 1, 0, 0),
                FontSize = 10,
                Foreground = Soft
            });
        }
        row.Cells.Add(recvCell);
        group.Rows.Add(row);
        sig.RowGroups.Add(group);

        return sig;
    }

    /// <summary>
    /// The label paragraph's top border is the signature line itself, with the label 7 units below
    /// it and the name 3 units lower still.
    /// </summary>
    private static TableCell SignatureCell(
        string label, string name, Thickness padding)
    {
        TableCell cell = new() { Padding = padding };
        cell.Blocks.Add(new Paragraph(new Run(label))
        {
            Margin = new Thickness(0),
            Padding = new Thickness(0, 7, 0, 0),
            FontSize = 9,
            Foreground = Micro,
            BorderBrush = Ink,
            BorderThickness = new Thickness(0, 1, 0, 0)
        });
        cell.Blocks.Add(new Paragraph(new Run(name))
        {
            Margin = new Thickness(0, 3, 0, 0),
            FontSize = 11
        });
        return cell;
    }

    private static void AddFooter(FlowDocument doc, DeliveryReceiptModel m)
    {
        // The footer is omitted completely when FooterText is null, empty or whitespace.
        if (string.IsNullOrWhiteSpace(m.FooterText)) return;

        doc.Blocks.Add(new Paragraph(new Run(m.FooterText))
        {
            TextAlignment = TextAlignment.Center,
            FontSize = 10,
            Foreground = FootGrey,
            Margin = new Thickness(0, 28, 0, 0)
        });
    }

    /// <summary>
    /// Uses the same single-line technique as HeaderRule but with a 12-unit top margin; the line it
    /// draws is 1 unit thick.
    /// </summary>
    internal static Paragraph ThickRule() => new()
    {
        Margin = new Thickness(0, 12, 0, 0),
        Padding = new Thickness(0),
        FontSize = 1,
        LineHeight = 1,
        BorderBrush = Ink,
        BorderThickness = new Thickness(0, 0, 0, 1)
    };

    /// <summary>
    /// Inserts the spacer between every pair of characters, never before the first or after the
    /// last: "ORDER" becomes "O R D E R". An empty string stays empty.
    /// </summary>
    internal static string Tracked(string text, string spacer = " ")
        => string.Join(spacer, text.ToCharArray());

    /// <summary>
    /// Freezing makes the brush immutable, which lets the shared static instances be used from any
    /// thread.
    /// </summary>
    private static SolidColorBrush Rgb(byte r, byte g, byte b)
    {
        SolidColorBrush brush = new(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
