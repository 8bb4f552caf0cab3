using Seldarix.Terminal.Core.EscPos;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.Services;

/// <summary>Sends already-rendered receipt lines to the configured receipt printer.</summary>
public interface IRenderedReceiptPrinter
{
    /// <summary>
    /// The lines are already rendered, so this only sends them and does no layout.
    /// </summary>
    void Print(IReadOnlyList<ReceiptLine> lines, PrinterProfile profile, string documentName);
}
