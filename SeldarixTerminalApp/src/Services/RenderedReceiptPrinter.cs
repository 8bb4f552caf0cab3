using System.Drawing;
using System.Drawing.Printing;
using Seldarix.Terminal.Core.EscPos;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.Services;

/// <summary>
/// Renders the receipt as an actual image and sends it through the driver.
///
/// Some driver-managed thermal printers receive a raw document and just print
/// it as pages — escape commands arrive as visible characters. So the receipt
/// is drawn here with a mono-width font on the driver's own paper size, and
/// the driver's print pipeline does the rest. The printer then behaves like
/// any native desktop printer.
/// </summary>
public class RenderedReceiptPrinter : IRenderedReceiptPrinter
{
    private const float BaseFontPt         = 9f;
    private const float DoubleFontPt       = 15f;
    private const float MarginPt           = 18f;    // Page margin on each side

    public void Print(IReadOnlyList<ReceiptLine> lines, PrinterProfile profile, string documentName)
    {
        if (string.IsNullOrWhiteSpace(profile.WindowsPrinter))
        {
            throw new InvalidOperationException($"\"{profile.Label}\" has no Windows printer assigned.");
        }

        using PrintDocument doc = new();

        // The saved name may not be a valid queue name after a driver rename —
        // route matching survives that, so fall back to the literal name.
        var installed = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        // Falls back to the literal saved name when no installed queue matches; IsValid below
        // rejects it if that also fails.
        doc.PrinterSettings.PrinterName =
            PrinterNameResolver.Resolve(profile.WindowsPrinter, installed)
            ?? profile.WindowsPrinter;

        if (!doc.PrinterSettings.IsValid)
        {
            // Lists every installed printer so the user can see which name to choose.
            throw new InvalidOperationException(
                $"Windows printer \"{profile.WindowsPrinter}\" is not available. " +
                $"Installed printers on this PC: {(installed.Count > 0 ? string.Join("; ", installed) : "(none)")}.");
        }

        doc.DocumentName = documentName;

        // Captured by the handler and kept across PrintPage calls, so each new page resumes at the
        // first undrawn line.
        int next      = 0;
        float blockWidth = -1f; // body-block width, measured once off the first page

        doc.PrintPage += (_, e) =>
        {
            Graphics g = e.Graphics!;

            // Page unit = point (1/72"), Y down from the top.
            g.PageUnit = GraphicsUnit.Point;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Page bounds come in hundredths of an inch; convert to points.
            float width  = e.PageBounds.Width / 100f * 72f;
            float height = e.PageBounds.Height / 100f * 72f;

            float printWidth = width - 2 * MarginPt;
            // Only the top margin is kept here; printHeight is the bottom limit y may reach,
            // leaving MarginPt spare at the bottom.
            float printHeight = height - MarginPt;

            // Measured once, on the first page only, and capped at the printable width so centred
            // lines never go past the right margin.
            if (blockWidth < 0) blockWidth = Math.Min(printWidth, MeasureBodyWidth(g, lines));

            float y = MarginPt;
            while (next < lines.Count)
            {
                ReceiptLine line = lines[next];

                using Font font = FontFor(line);
                float scaleY = line.Tall ? 2f : 1f;
                float lineHeight = font.GetHeight(g) * scaleY;

                // Stop before a line that would run off the bottom and leave the
                // rest for the next page.
                if (y + lineHeight > printHeight && next > 0)
                {
                    e.HasMorePages = true;
                    return;
                }

                string text = line.Text ?? "";
                if (text.Length > 0)
                {
                    float x = MarginPt;
                    if (line.Center)
                    {
                        float w = g.MeasureString(text, font).Width;
                        // Offset inside the body block, not the page; lines wider than the block
                        // start at the margin.
                        x = MarginPt + Math.Max(0, (blockWidth - w) / 2f);
                    }

                    if (line.Tall)
                    {
                        // Double-height by vertical scale.
                        var state = g.Save();
                        // Scaling happens around the line's origin so only the glyph height
                        // doubles; Restore resets the transform for later lines.
                        g.TranslateTransform(x, y);
                        g.ScaleTransform(1f, scaleY);
                        g.DrawString(text, font, Brushes.Black, 0, 0);
                        g.Restore(state);
                    }
                    else
                    {
                        g.DrawString(text, font, Brushes.Black, x, y);
                    }
                }

                // Blank lines still move y forward, so empty rows keep their spacing.
                y += lineHeight;
                next++;
            }

            e.HasMorePages = false;
        };

        doc.Print();
    }

    /// <summary>
    /// Builds the font for a single line: Courier New, double size for Double
    /// lines, bold for Bold, Double and Tall lines.
    /// </summary>
    private static Font FontFor(ReceiptLine line)
    {
        float size = line.Double ? DoubleFontPt : BaseFontPt;
        // Tall lines are bold at base size; only Double lines get the larger point size.
        FontStyle style = line.Bold || line.Double || line.Tall ? FontStyle.Bold : FontStyle.Regular;
        return new Font("Courier New", size, style, GraphicsUnit.Point);
    }

    /// <summary>
    /// Receipt width for the widest line not marked Center, in page units.
    /// Center-marked lines (banner, header box) stay out of the estimate so
    /// they cannot widen the block. The block is placed at a fixed left
    /// margin; only center-marked lines are offset within it. Measured off the
    /// first page only, so every rendered page shares one left margin.
    /// </summary>
    private static float MeasureBodyWidth(Graphics g, IReadOnlyList<ReceiptLine> lines)
    {
        float widest = 0f;
        
        foreach (ReceiptLine line in lines)
        {
            // Centred and empty lines are left out, so a wide banner cannot widen the block that
            // body lines are aligned to.
            if (line.Center)
                continue;

            string text = line.Text ?? "";
            if (text.Length == 0)
                continue;

            using Font font = FontFor(line);
            widest = Math.Max(widest, g.MeasureString(text, font).Width);
        }

        return widest;
    }
}
