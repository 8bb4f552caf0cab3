using System.Text;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.EscPos;

/// <summary>
/// Turns the plain-text receipt lines into ESC/POS bytes for a thermal printer, plus the sale
/// captions the receipts and the transaction views share.
/// </summary>
public static class EscPosReceiptBuilder
{
    private const byte Esc = 0x1B;
    private const byte Gs = 0x1D;
    private const byte Lf = 0x0A;

    public static byte[] Build(PosTransaction txn, string branchName, string userFullName, ReceiptOptions opts)
    {
        var buf = new List<byte> { Esc, (byte)'@' };   // ESC @ — initialise

        foreach (ReceiptLine line in PlainTextReceiptBuilder.Build(txn, branchName, userFullName, opts))
        {
            // ESC a n — alignment (0 left, 1 centre); ESC E n — bold; GS ! n — character size
            // (high nibble width, low nibble height).
            byte size = line.Double ? (byte)0x11 : line.Tall ? (byte)0x01 : (byte)0x00;
            buf.AddRange([Esc, (byte)'a', line.Center ? (byte)1 : (byte)0]);
            buf.AddRange([Esc, (byte)'E', line.Bold ? (byte)1 : (byte)0]);
            buf.AddRange([Gs, (byte)'!', size]);
            // Thermal code pages share only ASCII; anything else prints as '?'.
            buf.AddRange(Encoding.ASCII.GetBytes(line.Text));
            buf.Add(Lf);
        }

        buf.AddRange([Esc, (byte)'a', 0, Esc, (byte)'E', 0, Gs, (byte)'!', 0]);
        // Feed so the last line clears the cutter.
        buf.AddRange([Lf, Lf, Lf, Lf]);

        if (opts.OpenDrawer)
            buf.AddRange([Esc, (byte)'p', 0, 25, 250]);   // ESC p m t1 t2 — pulse pin 2, 50 ms on, 500 ms off
        if (opts.AutoCut)
            buf.AddRange([Gs, (byte)'V', 1]);             // GS V 1 — partial cut

        return buf.ToArray();
    }

    /// <summary>The discount-card holder's name typed at the sale, else the attached customer's
    /// name; empty when neither is known.</summary>
    public static string CustomerName(PosTransaction txn)
    {
        if (!string.IsNullOrWhiteSpace(txn.CustomerName)) return txn.CustomerName.Trim();
        return $"{txn.Customer?.FirstName} {txn.Customer?.LastName}".Trim();
    }

    /// <summary>The discount ID numbers recorded on the sale and its lines, each once.</summary>
    public static IReadOnlyList<string> DiscountIds(PosTransaction txn)
        => new[] { txn.DiscountIdNumber }
            .Concat(txn.Items.Select(i => i.DiscountIdNumber))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct()
            .ToList();

    /// <summary>"Discount (Senior 20%)" when the sale's discount type is named, else plain "Discount".</summary>
    public static string DiscountCaption(PosTransaction txn)
    {
        string? name = string.IsNullOrWhiteSpace(txn.DiscountType?.Name) ? txn.DiscountType?.Code : txn.DiscountType.Name;
        return string.IsNullOrWhiteSpace(name) ? "Discount" : $"Discount ({name.Trim()})";
    }
}
