namespace Seldarix.Terminal.App.ViewModels;

/// <summary>The header and footer names a report tab prints with.</summary>
public sealed record ReportPrintContext(string Company, string Branch, string GeneratedBy);
