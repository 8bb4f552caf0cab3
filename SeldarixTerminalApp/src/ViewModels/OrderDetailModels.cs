/*
 * Turns order-detail API records into display-ready rows for the order screen: tabs, tracking
 * steps, fact cards, line items, linked invoices and return entries. Each row class works out its
 * text once in its constructor and exposes get-only strings plus Has… flags, which the view binds
 * to hide empty parts. Only OrderTab raises change notifications. Order lines and invoice lines
 * share one private constructor, so both are formatted the same way. Return rows pass themselves
 * back to the owner's approve and reject callbacks.
 */
using System;
using System.Globalization;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// A selectable tab. Key is fixed at creation, while Title and IsSelected notify the view when they
/// change.
/// </summary>
public sealed class OrderTab : ViewModelBase
{
    private string _title;
    private bool _isSelected;
    public OrderTab(string key, string title) { Key = key; _title = title; }
    public string Key { get; }
    public string Title { get => _title; set => SetProperty(ref _title, value); }
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}

public sealed class OrderTrackStep
{
    public OrderTrackStep(string label, string meta, string state) { Label = label; Meta = meta; State = state; }
    public string Label { get; }
    public string Meta  { get; }
    public string State { get; }
    /// <summary>
    /// State is matched exactly and case-sensitively, so "Done" or any other value leaves both
    /// flags false.
    /// </summary>
    public bool IsDone    => State == "done";
    public bool IsCurrent => State == "current";
}

public sealed class OrderFact
{
    public OrderFact(string label, string value, string sub) { Label = label; Value = value; Sub = sub; }
    public string Label { get; }
    public string Value { get; }
    public string Sub   { get; }
    /// <summary>
    /// An empty Sub hides the secondary line.
    /// </summary>
    public bool HasSub  => Sub.Length > 0;
}

public sealed class OrderItemRow
{
    /// <summary>
    /// Order lines take lot and expiry only from their batch, and they pass their returned quantity
    /// through.
    /// </summary>
    public OrderItemRow(OrderItem it)
        : this(ProductName(it.Product, it.Variant), it.Quantity, it.Unit, it.UnitPrice,
              it.DiscountAmount, it.LineTotal, it.Batch?.BatchNo, it.Batch?.LotNumber,
              it.Batch?.ExpiryDate, it.ReturnedQuantity)
    {
    }

    /// <summary>
    /// An invoice line without a product name shows its free-text description. Invoice lines carry
    /// their own lot and expiry, and no returned quantity.
    /// </summary>
    public OrderItemRow(InvoiceItem it)
        : this(string.IsNullOrWhiteSpace(it.Product?.Name) && !string.IsNullOrWhiteSpace(it.Description)
                  ? it.Description!.Trim()
                  : ProductName(it.Product, it.Variant),
              it.Quantity, it.Unit, it.UnitPrice, it.DiscountAmount, it.LineTotal, it.Batch?.BatchNo,
              it.LotNumber ?? it.Batch?.LotNumber, it.ExpiryDate ?? it.Batch?.ExpiryDate, null)
    {
    }

    /// <summary>
    /// Both public constructors end here, so every line item uses the same number and currency
    /// formats.
    /// </summary>
    private OrderItemRow(string name, decimal qty, string unit, decimal unitPrice, decimal discount, decimal lineTotal,
        string? batchNo, string? lot, DateTime? expiry, decimal? returned)
    {
        Name = name;
        // A TransactionDetailLine is built here only to reuse its batch text; an empty result
        // makes HasBatch false.
        BatchText = new TransactionDetailLine(Name, qty, unitPrice, lineTotal, batchNo, lot, expiry).BatchText;
        // "0.####" drops trailing zeros and keeps at most four decimals: 2.50 with unit "box"
        // gives "2.5 box", and 3 with a blank unit gives "3".
        QtyText = qty.ToString("0.####", CultureInfo.InvariantCulture) + (string.IsNullOrWhiteSpace(unit) ? "" : " " + unit);
        UnitPriceText = "₱" + unitPrice.ToString("N2", CultureInfo.InvariantCulture);
        // A zero or negative discount shows a dash; 12.5 shows "-₱12.50".
        DiscountText = discount > 0 ? "-₱" + discount.ToString("N2", CultureInfo.InvariantCulture) : "—";
        LineTotalText = "₱" + lineTotal.ToString("N2", CultureInfo.InvariantCulture);
        // A null, zero or negative returned quantity leaves the text empty, which hides it through
        // HasReturned.
        ReturnedText = returned is > 0 ? returned.Value.ToString("0.####", CultureInfo.InvariantCulture) + " returned" : "";
    }

    private static string ProductName(InvoiceItemProduct? p, InvoiceItemVariant? v)
    {
        // A blank or missing product name falls back to "Item". A variant name, when present, is
        // added after a middle dot, so " Widget " with variant "Large" gives "Widget · Large".
        var name = string.IsNullOrWhiteSpace(p?.Name) ? "Item" : p!.Name.Trim();
        return string.IsNullOrWhiteSpace(v?.Name) ? name : name + " · " + v!.Name!.Trim();
    }

    public string Name          { get; }
    public string BatchText     { get; }
    public bool   HasBatch      => BatchText.Length > 0;
    public string QtyText       { get; }
    public string UnitPriceText { get; }
    public string DiscountText  { get; }
    public string LineTotalText { get; }
    public string ReturnedText  { get; }
    public bool   HasReturned   => ReturnedText.Length > 0;
}

public sealed class OrderInvoiceRow
{
    public OrderInvoiceRow(Invoice inv)
    {
        // A blank invoice number shows a dash, and the status label and token come from
        // InvoiceStatus.
        InvoiceNo   = string.IsNullOrWhiteSpace(inv.InvoiceNo) ? "—" : inv.InvoiceNo;
        StatusLabel = InvoiceStatus.Label(inv);
        StatusToken = InvoiceStatus.Token(inv);
        IssuedText  = DateFmt.Date(inv.IssueDate);
        // Amounts use the peso sign and two decimals in invariant format, so 1234.5 becomes
        // "₱1,234.50".
        TotalText   = "₱" + inv.Total.ToString("N2", CultureInfo.InvariantCulture);
        DueText     = "₱" + inv.AmountDue.ToString("N2", CultureInfo.InvariantCulture);
    }

    public string InvoiceNo   { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }
    public string IssuedText  { get; }
    public string TotalText   { get; }
    public string DueText     { get; }
}

public sealed class OrderReturnRow : ReturnHistoryRow
{
    public OrderReturnRow(OrderReturnRecord r, bool canApprove, Action<OrderReturnRow> approve, Action<OrderReturnRow> reject)
        : base(r)
    {
        Id = r.Id;
        // Approve and reject are offered only when the caller allows approval and the return is
        // still "pending", compared case-insensitively.
        CanDecide = canApprove && string.Equals(r.ApprovalStatus, "pending", StringComparison.OrdinalIgnoreCase);
        // The commands don't check CanDecide themselves; they hand this row to the owner's
        // callbacks.
        ApproveCommand = new RelayCommand(_ => approve(this));
        RejectCommand = new RelayCommand(_ => reject(this));
    }

    public string Id { get; }
    public bool CanDecide { get; }
    public System.Windows.Input.ICommand ApproveCommand { get; }
    public System.Windows.Input.ICommand RejectCommand { get; }
}
