/*
 * Describes a printable report as plain data: a title, an optional period line, labelled summary
 * values, a table built from columns and string rows with an optional total row, and an optional
 * batch summary whose fields are all preformatted strings.
 */
using System.Windows;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.Services;

public class PrintableReport
{
    public string ReportTitle { get; init; } = "REPORT";
    public string? PeriodText { get; init; }
    public string TableTitle { get; init; } = "DETAILS";
    public List<PrintKv> Summary { get; init; } = new();
    public List<PrintColumn> Columns { get; init; } = new();
    public List<string[]> Rows { get; init; } = new();
    public string[]? TotalRow { get; init; }
    public BatchPrintSummary? BatchSummary { get; init; }
}

public record BatchPrintSummary(
    string Product, string Generic, string Lot, string Expiry,
    string Supplier, string ReceivedDate, string Received, string Distributed,
    string DistributionCount, string Remaining, string CheckNote);

public record PrintKv(string Label, string Value, bool Emphasize = false);

/// <summary>
/// Column alignment uses the WPF TextAlignment type, which is why System.Windows is imported; it
/// defaults to left alignment.
/// </summary>
public record PrintColumn(string Header, double Weight, TextAlignment Align = TextAlignment.Left);
