using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.Printing;

/// <summary>One line of the activity report over the selected period.</summary>
public sealed class HistoryReportRow
{
  public string Reference { get; init; } = "";
  public string Customer { get; init; } = "";
  /// <summary>Where the line came from, such as a POS order or an invoice.</summary>
  public string Source { get; init; } = "";
  /// <summary>
  /// Local time, not UTC, matching how the period bounds are held.
  /// </summary>
  public DateTime CreatedLocal { get; init; }
  public decimal Amount { get; init; }
  public string Cashier { get; init; } = "";

  /// <summary>How the line was paid.</summary>
  public string PaymentMethod { get; init; } = "";
  public string PaymentStatus { get; init; } = "";
  public decimal Paid { get; init; }
}

/// <summary>One row of the breakdown by payment method.</summary>
public sealed class HistoryReportPaymentMethod
{
  public string Name { get; init; } = "";
  public decimal Amount { get; init; }
  /// <summary>Share of the takings, 0–100, for the bar beside the amount.</summary>
  public double Percent { get; init; }
}

/// <summary>The facts behind the printed activity report.</summary>
public sealed class HistoryReport
{
  /// <summary>
  /// Either bound may be null, meaning the period is open on that side.
  /// </summary>
  public DateTime? FromLocal { get; init; }
  public DateTime? ToLocal { get; init; }
  public decimal PosSales { get; init; }
  public decimal ArPayments { get; init; }
  public decimal TotalInvoiced { get; init; }
  public decimal OutstandingAr { get; init; }
  public decimal TotalCollected { get; init; }
  public int PosCount { get; init; }
  public int InvoiceCount { get; init; }
  public IReadOnlyList<HistoryReportRow> Rows { get; init; } = Array.Empty<HistoryReportRow>();

  /// <summary>Takings broken down by payment method.</summary>
  public IReadOnlyList<HistoryReportPaymentMethod> PaymentMethods { get; init; } = Array.Empty<HistoryReportPaymentMethod>();
  /// <summary>
  /// POS sales plus invoiced totals; it does not include AR payments, so it can differ from
  /// TotalCollected.
  /// </summary>
  public decimal BilledTotal => PosSales + TotalInvoiced;
}
