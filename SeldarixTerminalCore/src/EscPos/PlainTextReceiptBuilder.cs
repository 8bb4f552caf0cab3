/*
 * Builds the receipt for one sale as a list of lines. The order is an optional centred header,
 * then labelled rows for the sale's number, date, cashier, customer and discount IDs, then each
 * item, then the totals, credit notes, payments and change, then an optional footer. Labelled rows
 * go through Row, free text through Wrap, and amounts through Money. The customer name, ID list
 * and discount caption come from EscPosReceiptBuilder, whose Build calls back into this method.
 */
using System.Globalization;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.EscPos;

/// <summary>
/// Lays a sale out as receipt lines no wider than <see cref="ReceiptOptions.Cols"/>. The ESC/POS
/// builder and the driver renderer both print these same lines. Double lines print at double
/// width, so they are held to half the columns.
/// </summary>
public static class PlainTextReceiptBuilder
{
    public static IReadOnlyList<ReceiptLine> Build(PosTransaction txn, string branchName, string userFullName, ReceiptOptions opts)
    {
        int w = opts.Cols;
        string rule = new('-', w);
        var lines = new List<ReceiptLine>();

        if (opts.ShowHeader)
        {
            // With Cols 32 the company name wraps at 16 characters, which fill the full 32 once
            // printed at double width.
            foreach (string part in Wrap(opts.CompanyName, w / 2))
                lines.Add(new ReceiptLine(part, Center: true, Bold: true, Double: true));
            foreach (string part in Wrap(opts.TagLine, w))
                lines.Add(new ReceiptLine(part, Center: true));
            foreach (string part in Wrap(branchName, w))
                lines.Add(new ReceiptLine(part, Center: true));
            lines.Add(new ReceiptLine(""));
        }

        lines.Add(new ReceiptLine(Row("Txn No", txn.TransactionNo ?? "", w)));
        // A sale without TransactedAt prints the current local time. ToLocalTime treats a value of
        // unspecified kind as UTC.
        lines.Add(new ReceiptLine(Row("Date", (txn.TransactedAt?.ToLocalTime() ?? DateTime.Now)
            .ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture), w)));
        if (!string.IsNullOrWhiteSpace(userFullName))
            lines.Add(new ReceiptLine(Row("Cashier", userFullName.Trim(), w)));
        // CustomerName returns an empty string when no name is known, so the length pattern drops
        // the row instead of printing a bare label.
        if (EscPosReceiptBuilder.CustomerName(txn) is { Length: > 0 } customer)
            lines.Add(new ReceiptLine(Row("Customer", customer, w)));
        if (EscPosReceiptBuilder.DiscountIds(txn) is { Count: > 0 } ids)
            lines.Add(new ReceiptLine(Row("ID No", string.Join(", ", ids), w)));
        lines.Add(new ReceiptLine(rule));

        foreach (PosTransactionItem it in txn.Items)
        {
            string name = string.IsNullOrWhiteSpace(it.ProductName) ? "Item" : it.ProductName.Trim();
            if (!string.IsNullOrWhiteSpace(it.VariantName)) name += " - " + it.VariantName.Trim();
            foreach (string part in Wrap(name, w))
                lines.Add(new ReceiptLine(part));

            // "0.##" keeps at most two decimals and drops trailing zeros, so 2 prints "2" and
            // 1.234 prints "1.23".
            string qty = it.Quantity.ToString("0.##", CultureInfo.InvariantCulture)
                + (string.IsNullOrWhiteSpace(it.Unit) ? "" : " " + it.Unit.Trim());
            // For example, 2 pcs at 1250 gives "  2 pcs x 1,250.00" on the left and the line total
            // flush right.
            lines.Add(new ReceiptLine(Row($"  {qty} x {Money(it.UnitPrice)}", Money(it.LineTotal), w)));
            if (it.DiscountAmount > 0)
                lines.Add(new ReceiptLine(Row("  Less discount", "-" + Money(it.DiscountAmount), w)));
        }
        lines.Add(new ReceiptLine(rule));

        lines.Add(new ReceiptLine(Row("Subtotal", Money(txn.Subtotal), w)));
        // The sale-level discount row appears only for a positive amount and is printed with a
        // leading minus.
        if (txn.DiscountAmount > 0)
            lines.Add(new ReceiptLine(Row(EscPosReceiptBuilder.DiscountCaption(txn), "-" + Money(txn.DiscountAmount), w)));
        lines.Add(new ReceiptLine(Row("TOTAL", Money(txn.TotalAmount), w), Bold: true, Tall: true));
        lines.Add(new ReceiptLine(rule));

        // Credit notes are listed before payments. An application whose note has no number prints
        // just "Credit note".
        foreach (CreditNoteApplication ca in txn.CreditNoteApplications)
            lines.Add(new ReceiptLine(Row(
                ca.CreditNote?.CreditNoteNo is { Length: > 0 } cn ? "Credit note " + cn : "Credit note",
                Money(ca.AmountApplied), w)));
        foreach (PosTransactionPayment p in txn.Payments)
            lines.Add(new ReceiptLine(Row(p.PaymentMethod?.Name ?? "Payment", Money(p.Amount), w)));
        if (txn.ChangeGiven > 0)
            lines.Add(new ReceiptLine(Row("Change", Money(txn.ChangeGiven), w), Bold: true));

        if (!string.IsNullOrWhiteSpace(opts.FooterText))
        {
            lines.Add(new ReceiptLine(""));
            foreach (string part in Wrap(opts.FooterText, w))
                lines.Add(new ReceiptLine(part, Center: true));
        }

        return lines;
    }

    /// <summary>Label on the left, value flush right; a long label is cut so the value always fits.</summary>
    private static string Row(string label, string value, int w)
    {
        // A value at least as wide as the line fills it alone, cut to w, and the label is dropped.
        if (value.Length >= w) return value[..w];
        // One column is reserved as a gap. With w 32 and "1,250.00" (8 chars), room is 23, so a
        // longer label is cut to 23 and padded to 24.
        int room = w - value.Length - 1;
        if (label.Length > room) label = label[..room];
        return label.PadRight(w - value.Length) + value;
    }

    /// <summary>Word-wraps text to the width; a word longer than a line is broken.</summary>
    private static IEnumerable<string> Wrap(string? text, int w)
    {
        // Null or blank text yields no lines, so an unset tag line or branch name adds nothing.
        if (string.IsNullOrWhiteSpace(text)) yield break;
        string line = "";
        // A null separator splits on any whitespace, so runs of spaces and line breaks collapse to
        // single spaces.
        foreach (string word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            string rest = word;
            while (rest.Length > 0)
            {
                string candidate = line.Length == 0 ? rest : line + " " + rest;
                if (candidate.Length <= w)
                {
                    line = candidate;
                    rest = "";
                }
                else if (line.Length > 0)
                {
                    // The word did not fit after the current text, so the line is emitted and the
                    // same word is retried on an empty line.
                    yield return line;
                    line = "";
                }
                else
                {
                    // Only an over-long word on an empty line is cut. With w 10, "ABCDEFGHIJKLMN"
                    // emits "ABCDEFGHIJ", and "KLMN" starts the next line, which later words may
                    // join.
                    yield return rest[..w];
                    rest = rest[w..];
                }
            }
        }
        if (line.Length > 0) yield return line;
    }

    /// <summary>
    /// Invariant culture with two fixed decimals, so 1234.5 prints "1,234.50" on any machine.
    /// </summary>
    private static string Money(decimal v) => v.ToString("#,##0.00", CultureInfo.InvariantCulture);
}
