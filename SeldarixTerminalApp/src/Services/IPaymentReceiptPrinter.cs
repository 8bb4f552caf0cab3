/*
 * Declares printing of payment receipt documents with a given printer profile.
 */
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.Services;

public interface IPaymentReceiptPrinter
{
    bool Print(PaymentReceiptDocument model, PrinterProfile profile);
}
