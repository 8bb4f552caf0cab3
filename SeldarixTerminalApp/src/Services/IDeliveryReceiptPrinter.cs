using Seldarix.Terminal.Core.Documents;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.Services;

/// <summary>Prints a <see cref="DeliveryReceiptModel"/> on the given receipt printer.</summary>
public interface IDeliveryReceiptPrinter
{
    /// <summary>
    /// Returns nothing, so failures can only surface as exceptions.
    /// </summary>
    void Print(DeliveryReceiptModel model, PrinterProfile profile);
}
