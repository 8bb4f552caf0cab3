namespace Seldarix.Terminal.Core.Printing;

/// <summary>
/// How the active printer is chosen when the terminal has more than one — and
/// how the single-value settings that predate it carry over.
///
/// <b>Resolve</b> prefers the id the user picked. When that id matches no
/// printer it falls back to the lone printer, so a terminal that only ever had
/// one behaves exactly as it did before printers existed as a list.
///
/// <b>Migrate</b> turns the legacy single printer name and paper width into a
/// one-element printer list, and reports which element is active. A non-empty
/// list wins, so a terminal that already has printers is left exactly as it is.
/// </summary>
public static class PrinterSelection
{
  /// <summary>
  /// A stale or null id still resolves when there is exactly one printer; with several, no match
  /// gives null rather than a guess.
  /// </summary>
  public static PrinterProfile? Resolve(IList<PrinterProfile>? printers, string? selectedId)
  {
    if (printers is null || printers.Count == 0) return null;
    var byId = printers.FirstOrDefault(p => p.Id == selectedId);
    if (byId is not null) return byId;
    return printers.Count == 1 ? printers[0] : null;
  }

  /// <summary>
  /// Adds a single printer carrying the legacy printer name as its label and
  /// returns its id, or returns null and changes nothing when there is nothing
  /// to carry over or when <paramref name="printers"/> is not empty.
  ///
  /// An unrecognised paper width falls back to 80mm.
  /// </summary>
  public static string? Migrate(IList<PrinterProfile> printers, string? legacyPrinterName, string? legacyPaperWidth)
  {
    // Running again after a printer exists does nothing, so the migration can be called on every
    // start.
    if (printers.Count > 0) return null;
    if (string.IsNullOrWhiteSpace(legacyPrinterName)) return null;

    var printer = new PrinterProfile
    {
      // The old value was a single name and nothing else distinguished it, so
      // it stands in for both the Windows printer and its label.
      Label = legacyPrinterName,
      WindowsPrinter = legacyPrinterName,
      PaperWidth = legacyPaperWidth is "58mm" or "80mm" ? legacyPaperWidth : "80mm",
    };
    printers.Add(printer);
    return printer.Id;
  }
}
