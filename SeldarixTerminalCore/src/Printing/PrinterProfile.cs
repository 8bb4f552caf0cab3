namespace Seldarix.Terminal.Core.Printing;

/// <summary>
/// One printer the terminal knows about, with the mode, layout, paper width
/// and line width it prints with.
/// </summary>
public class PrinterProfile
{
  /// <summary>Stable handle for "this printer", independent of every other field below, so the selection survives renaming the printer or changing its queue.</summary>
  public string Id { get; set; } = Guid.NewGuid().ToString("n");

  /// <summary>What the user calls it in this app — "Counter 2". Has no effect on the printer itself.</summary>
  public string Label { get; set; } = "";

  /// <summary>The Windows printer name as picked from the spooler.</summary>
  public string WindowsPrinter { get; set; } = "";

  /// <summary>
  /// Default is the enum's zero value.
  /// </summary>
  public PrintMode Mode { get; set; }

  public DriverLayout Layout { get; set; }

  /// <summary>"80mm" or "58mm" — the receipt stock the printer is loaded with.</summary>
  public string PaperWidth { get; set; } = "80mm";

  /// <summary>
  /// Characters per line when text is laid out for this printer.
  /// </summary>
  public int DriverColumns { get; set; } = 48;
}
