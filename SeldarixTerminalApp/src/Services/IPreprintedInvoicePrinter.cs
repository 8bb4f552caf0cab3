using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.Services;

public interface IPreprintedInvoicePrinter
{
    /// <summary>
    /// Prints the selected pages of an invoice. When <paramref name="pageIndices"/> is null all
    /// pages are printed.
    /// </summary>
    PaperSelection Print(Invoice invoice, bool calibration = false, IReadOnlyList<int>? pageIndices = null);
    /// <summary>
    /// Gives the page count, so callers can pick valid indices for Print.
    /// </summary>
    int CountPages(Invoice invoice);
}
