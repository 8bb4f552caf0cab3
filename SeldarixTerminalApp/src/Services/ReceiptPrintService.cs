using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Documents;
using Seldarix.Terminal.Core.EscPos;
using Seldarix.Terminal.Core.Printing;
using System.Printing;

namespace Seldarix.Terminal.App.Services;

/// <summary>
/// The single entry point for every sales receipt. Reads the settings,
/// translates them to <see cref="ReceiptOptions"/>, builds the receipt and
/// sends it to the selected printer.
///
/// Holds no document state of its own — settings, transaction and printer are
/// read or passed in per call.
/// </summary>
public class ReceiptPrintService : IReceiptPrintService
{
    private readonly ISettingsService          _settings;
    private readonly IRenderedReceiptPrinter   _rendered;
    private readonly IDeliveryReceiptPrinter   _document;

    public ReceiptPrintService(
        ISettingsService settings,
        IRenderedReceiptPrinter rendered,
        IDeliveryReceiptPrinter document)
    {
        _settings = settings;
        _rendered = rendered;
        _document = document;
    }

    /// <summary>Installed printer names for the management dialog's pickers.</summary>
    public IReadOnlyList<string> ListPrinters()
    {
        using var server = new LocalPrintServer();
        // Local and connected queues both appear, sorted by name so the pickers list them in a
        // stable order.
        return server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                     .Select(q => q.Name)
                     .OrderBy(n => n)
                     .ToList();
    }

    public void PrintReceipt(PosTransaction txn, bool cashSale)
        => PrintReceipt(txn, cashSale, RequirePrinter());

    public void PrintReceipt(PosTransaction txn, bool cashSale, PrinterProfile profile, bool? showHeaderOverride = null)
    {
        TerminalSettings s = _settings.Settings;

        // Checked before any building so a profile with no queue fails fast with its label in the
        // message.
        if (string.IsNullOrWhiteSpace(profile.WindowsPrinter))
        {
            throw new InvalidOperationException($"\"{profile.Label}\" has no Windows printer assigned.");
        }

        ReceiptOptions opts = new()
        {
            Cols        = ColumnsFor(profile),
            ShowHeader  = showHeaderOverride ?? s.ShowReceiptHeader,
            CompanyName = s.CompanyName,
            TagLine     = s.TagLine,
            FooterText  = s.FooterText,
            AutoCut     = true,
            OpenDrawer  = cashSale && s.OpenDrawerOnCashSale,
        };
        // Shared by the driver and spooler paths so the queue shows the transaction number.
        string docName = $"Receipt {txn.TransactionNo}";

        // Native driver path — the app draws the receipt itself and prints
        // through the driver's normal tasks. The ESC/POS commands are not used:
        // on driver-managed receipt printers they arrive as junk characters.
        if (profile.Mode == PrintMode.Driver)
        {
            // The structured document (item rows, totals box, banner) needs
            // item-level data, which the plain text builder does not carry.
            if (profile.Layout == DriverLayout.FullPage)
            {
                // The structured path takes a full model rather than lines; anonymised is true
                // only for an explicit false override, and null falls back to the setting.
                _document.Print(BuildSalesReceipt(txn, opts.ShowHeader, anonymised: showHeaderOverride == false), profile);
                return;
            }

            IReadOnlyList<ReceiptLine> lines = PlainTextReceiptBuilder.Build(
                txn, s.BranchName, s.UserFullName, opts);

            _rendered.Print(lines, profile, docName);
            return;
        }

        // Thermal path: the builder emits ESC/POS bytes, with cut and drawer-kick commands as set
        // in opts.
        byte[] bytes = EscPosReceiptBuilder.Build(
            txn, s.BranchName, s.UserFullName, opts);

        // Through the spooler, not a raw port.
        RawPrinter.Send(ResolveRawPrinterName(profile.WindowsPrinter), bytes, docName);
    }

    // Maps the saved name onto the exact name of an installed queue.
    private static string ResolveRawPrinterName(string savedName)
    {
        // The server is disposed once the name is resolved, so nothing holds it while the bytes
        // are sent.
        using var server = new LocalPrintServer();
        return PrintQueueLocator.ResolveName(server, savedName);
    }

    /// <summary>
    /// The structured delivery-receipt model for a transaction, built from the
    /// transaction and the settings header.
    /// </summary>
    /// <param name="anonymised">
    /// True when the header is explicitly suppressed: the BIR permit notice is
    /// suppressed as well.
    /// </param>
    private DeliveryReceiptModel BuildSalesReceipt(PosTransaction txn, bool showHeader, bool anonymised)
    {
        TerminalSettings s = _settings.Settings;
        DeliveryReceiptHeader header = PrintHeaderResolver.Resolve(s);
        if (!showHeader)
        {
            // Only the visibility flag changes; company details stay in the header for the
            // builder.
            header = header with { ShowHeader = false };
        }

        DeliveryReceiptModel model = SalesReceiptBuilder.Build(
            txn, s.UserFullName, header, s.FooterText);
        // The permit notice is dropped only when anonymised, independently of header visibility.
        return anonymised ? model with { ShowBirNotice = false } : model;
    }

    public void PrintTestPage()
        => PrintTestPage(RequirePrinter());

    public void PrintTestPage(PrinterProfile profile)
    {
        TerminalSettings s = _settings.Settings;

        if (string.IsNullOrWhiteSpace(profile.WindowsPrinter))
        {
            throw new InvalidOperationException("This printer has no Windows printer assigned.");
        }

        // Fixed sample values: 100.00 + 23.45 = 123.45 total; 150.00 cash less 123.45 leaves 26.55
        // change.
        PosTransaction txn = new()
        {
            TransactionNo = "TEST-000000",
            TransactedAt  = DateTime.UtcNow,
            Subtotal      = 123.45m,
            TotalAmount   = 123.45m,
            ChangeGiven   = 26.55m,
            Items =
            [
                new() { ProductName = "Test Item A", Quantity = 2, Unit = "pc", UnitPrice = 50.00m, LineTotal = 100.00m },
                new() { ProductName = "Test Item B", Quantity = 1, Unit = "pc", UnitPrice = 23.45m, LineTotal = 23.45m  },
            ],
            Payments = [ new PosTransactionPayment { Amount = 150.00m, PaymentMethod = new PaymentMethod { Name = "Cash", Type = "cash" } } ],
        };

        // Unlike a live receipt, AutoCut is left at its default and the drawer kick follows the
        // setting alone, without a cash-sale check.
        ReceiptOptions opts = new()
        {
            Cols        = ColumnsFor(profile),
            ShowHeader  = s.ShowReceiptHeader,
            CompanyName = s.CompanyName,
            FooterText  = "*** PRINTER TEST PAGE ***",
            OpenDrawer  = s.OpenDrawerOnCashSale,
        };

        // Mode 1 has no ESC/POS escape — paint the same structured receipt
        // through the driver, exactly as PrintReceipt does, so a test page
        // shows what a live structured print looks like.
        if (profile.Mode == PrintMode.Driver)
        {
            if (profile.Layout == DriverLayout.FullPage)
            {
                // Never anonymised, so the test page shows the permit notice as a normal receipt
                // would.
                _document.Print(BuildSalesReceipt(txn, opts.ShowHeader, anonymised: false), profile);
                return;
            }

            IReadOnlyList<ReceiptLine> lines = PlainTextReceiptBuilder.Build(
                txn, s.BranchName, s.UserFullName, opts);

            _rendered.Print(lines, profile, "Seldarix Test Page");
            return;
        }

        byte[] bytes = EscPosReceiptBuilder.Build(
            txn, s.BranchName, s.UserFullName, opts);

        RawPrinter.Send(ResolveRawPrinterName(profile.WindowsPrinter), bytes, "Seldarix Test Page");
    }

    /// <summary>
    /// The driver layout is configured directly in characters-per-line;
    /// thermal modes derive it from the printer's paper width.
    /// </summary>
    private static int ColumnsFor(PrinterProfile profile)
        => profile.Mode == PrintMode.Driver
            ? Math.Clamp(profile.DriverColumns, 24, 160)
            : ReceiptOptions.ColsFor(profile.PaperWidth);

    private PrinterProfile RequirePrinter()
    {
        // The message depends on how many printers exist: with more than one, the user has not
        // picked one; otherwise none is set up.
        return _settings.ReceiptPrinter
            ?? throw new InvalidOperationException(
                _settings.Settings.Printers.Count > 1
                    ? "No receipt printer selected. Pick one in Settings → Printers."
                    : "No receipt printer configured. Add one in Settings → Printers.");
    }
}
