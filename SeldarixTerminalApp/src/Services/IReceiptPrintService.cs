/*
 * Declares receipt printing for transactions and test pages, each with an overload taking a
 * printer profile, plus listing printers as strings.
 */
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Printing;
using Seldarix.Terminal.Core.Receipts;

namespace Seldarix.Terminal.App.Services;

public interface IReceiptPrintService
{
    IReadOnlyList<string> ListPrinters();
    void PrintReceipt(PosTransaction txn, bool cashSale);
    void PrintReceipt(PosTransaction txn, bool cashSale, PrinterProfile profile, bool? showHeaderOverride = null);
    void PrintTestPage();
    void PrintTestPage(PrinterProfile profile);
}
