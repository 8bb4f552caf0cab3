using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>One stock-distribution line as a display row.</summary>
public sealed class DistributionListRow
{
    public string        Id               { get; }
    public string        ProductBatchId   { get; }
    public string        Channel          { get; }
    /// <summary>True when the line was flagged as recalled.</summary>
    public bool          IsRecalled       { get; }
    public decimal       Quantity         { get; }
    public string        DateText         { get; }
    public string        ProductName      { get; }
    /// <summary>Brand-variant label; <see cref="HasVariant"/> hides it when no variant is
    /// linked.</summary>
    public string        VariantName      { get; }
    public bool          HasVariant       { get; }
    public string        GenericName      { get; }
    public bool          HasGenericName   { get; }
    public string        CategoryName     { get; }
    /// <summary>The category-label column's width.</summary>
    public GridLength    CategoryColumnWidth { get; }
    public string        LotText          { get; }
    /// <summary>Kept null when there is no expiry, so the view alone decides how to render
    /// the absence.</summary>
    public string?       ExpiryText       { get; }
    /// <summary>True only when <see cref="ExpiryText"/> is non-null.</summary>
    public bool          HasExpiry        { get; }
    /// <summary>Colour token for the expiry date - see <see cref="ExpiryTokenFor"/>.</summary>
    public string        ExpiryToken      { get; }
    public string        UnitText         { get; }
    public string        QuantityText     { get; }
    public string        QuantityWithUnitText { get; }
    /// <summary>Drives the red quantity foreground.</summary>
    public bool          IsNegative       { get; }
    /// <summary>Colour token for this row's channel label - see <see cref="ChannelTokenFor"/>.</summary>
    public string        ChannelToken     { get; }
    public string        ChannelText      { get; }
    public string?       RecipientName    { get; }
    public string?       RecipientContact { get; }
    /// <summary>See <see cref="RecipientContact"/>.</summary>
    public bool          HasRecipientContact { get; }
    /// <summary>The recipient's licence line - see <see cref="RecipientIdLine"/>.</summary>
    public string?       RecipientLicense { get; }
    /// <summary>See <see cref="RecipientLicense"/>.</summary>
    public bool          HasRecipientLicense { get; }
    /// <summary>True for the ABC vaccine channel only.</summary>
    public bool          IsAbc            { get; }
    public string        ReferenceText    { get; }
    public string?       BiteCategoryText { get; }
    /// <summary>See <see cref="BiteCategoryText"/>.</summary>
    public bool          HasBiteCategory  { get; }
    public string?       SessionDayText   { get; }
    /// <summary>See <see cref="SessionDayText"/>.</summary>
    public bool          HasSessionDay    { get; }
    /// <summary>True when this row has anything in its ABC-only metadata strip at all
    /// (reference / bite-category / session-day).</summary>
    public bool          HasAbcMeta       { get; }
    /// <summary>See <see cref="BranchOf"/>.</summary>
    public string        BranchName       { get; }

    public DistributionListRow(DistributionRecord r, GridLength categoryColumnWidth)
    {
        Id = r.Id;
        ProductBatchId = r.ProductBatchId ?? "";
        Channel = (r.Channel ?? "").Trim().ToLowerInvariant();
        IsRecalled = r.IsRecalled;
        Quantity = r.Quantity;
        DateText = DateFmt.Date(r.DistributedAt?.ToLocalTime(), "—");
        ProductName = string.IsNullOrWhiteSpace(r.ProductName) ? "—" : r.ProductName;
        VariantName = r.VariantName?.Trim() ?? "";
        HasVariant = VariantName.Length > 0;
        GenericName = r.ProductGenericName?.Trim() ?? "";
        HasGenericName = GenericName.Length > 0;
        CategoryName = string.IsNullOrWhiteSpace(r.CategoryName) ? "—" : r.CategoryName;
        CategoryColumnWidth = categoryColumnWidth;
        LotText = string.IsNullOrWhiteSpace(r.LotNumber) ? "—" : r.LotNumber;
        ExpiryText = r.ExpiryDate is null ? null : DateFmt.Date(r.ExpiryDate);
        HasExpiry = ExpiryText is not null;
        ExpiryToken = ExpiryTokenFor(r.ExpiryDate);
        UnitText = r.Unit?.Trim() ?? "";
        // A negative quantity shows a typographic minus before the absolute value.
        var abs = Math.Abs(r.Quantity).ToString("#,0.####", CultureInfo.InvariantCulture);
        QuantityText = r.Quantity < 0 ? "−" + abs : abs;
        QuantityWithUnitText = UnitText.Length > 0 ? QuantityText + " " + UnitText : QuantityText;
        IsNegative = r.Quantity < 0;
        ChannelToken = ChannelTokenFor(Channel);
        ChannelText = ChannelLabel(Channel);
        RecipientName = string.IsNullOrWhiteSpace(r.RecipientName) ? "—" : r.RecipientName;
        RecipientContact = string.IsNullOrWhiteSpace(r.RecipientContact) ? null : r.RecipientContact.Trim();
        HasRecipientContact = RecipientContact is not null;
        var idLine = RecipientIdLine(r);
        RecipientLicense = idLine.Length > 0 ? idLine : null;
        HasRecipientLicense = RecipientLicense is not null;
        IsAbc = Channel == "abc_session";
        ReferenceText = string.IsNullOrWhiteSpace(r.ReferenceNo) ? "—" : r.ReferenceNo;
        BiteCategoryText = string.IsNullOrWhiteSpace(r.BiteCategory) ? null : "Category " + r.BiteCategory.Trim();
        HasBiteCategory = BiteCategoryText is not null;
        SessionDayText = r.SessionDay is int day ? "Day " + day.ToString(CultureInfo.InvariantCulture) : null;
        HasSessionDay = SessionDayText is not null;
        HasAbcMeta = IsAbc && (!string.IsNullOrWhiteSpace(r.ReferenceNo) || HasBiteCategory || HasSessionDay);
        BranchName = BranchOf(r);
    }

    /// <summary>
    /// The channel is trimmed and lower-cased before matching, so " POS " and "pos" share one
    /// label; a null or blank channel shows a dash.
    /// </summary>
    public static string ChannelLabel(string channel) => (channel ?? "").Trim().ToLowerInvariant() switch
    {
        "order"        => "Sales Order",
        "invoice"      => "Invoice",
        "dispensing"   => "Pharmacy Dispensing",
        "pos"          => "POS Sale",
        "transfer"     => "Stock Transfer",
        "return"       => "Return",
        "abc_session"  => "ABC Vaccine",
        "" => "—",
        var other      => other             // surface an unknown channel rather than hide it
    };

    /// <summary>The badge colour token for a channel's label.</summary>
    internal static string ChannelTokenFor(string channel) => channel switch
    {
        "order" or "invoice" => "blue",
        "dispensing" or "pos" => "green",
        "return" => "amber",
        "abc_session" => "red",
        _ => "neutral"
    };

    /// <summary><c>red</c> when already past expiry, <c>amber</c> within 90 days, else
    /// <c>green</c>; <c>neutral</c> when there is no expiry.</summary>
    internal static string ExpiryTokenFor(DateTime? expiry)
    {
        if (expiry is null) return "neutral";
        // Both sides are cut to the date, so the time of day never shifts the count; an expiry
        // later today still gives 0 days and reads amber, not red.
        var days = (expiry.Value.Date - DateTime.Today).TotalDays;
        // A lot expiring exactly 90 days from today is still amber; 91 days is green. Yesterday's
        // expiry gives -1 and turns red.
        return days < 0 ? "red" : days <= 90 ? "amber" : "green";
    }

    /// <summary>The recipient's licence number with its label: PhilHealth for dispensing
    /// rows, LTO otherwise - empty when the row carries no licence number.</summary>
    public static string RecipientIdLine(DistributionRecord r)
    {
        // A blank or whitespace-only licence number yields an empty line, so the view can hide it
        // rather than print a bare label.
        if (string.IsNullOrWhiteSpace(r.RecipientLicenseNo)) return "";
        // Only the dispensing channel, in any casing, gets the PhilHealth label; every other
        // channel, including unknown ones, gets LTO.
        var label = string.Equals(r.Channel, "dispensing", StringComparison.OrdinalIgnoreCase)
            ? "PhilHealth" : "LTO";
        return $"{label}: {r.RecipientLicenseNo.Trim()}";
    }

    /// <summary>The branch name, else the warehouse name, else a dash.</summary>
    public static string BranchOf(DistributionRecord r) =>
        string.IsNullOrWhiteSpace(r.BranchName)
            ? (string.IsNullOrWhiteSpace(r.WarehouseName) ? "—" : r.WarehouseName)
            : r.BranchName;
}

/// <summary>One row of the master report's category filter. Holds its own pick command
/// so the view's highlight is just a <c>DataTrigger</c> against <see cref="IsSelected"/>.</summary>
public sealed class DistributionCategoryFilterOption : ViewModelBase
{
    private bool _isSelected;

    public DistributionCategoryFilterOption(string id, string name, string countText, ICommand pick)
    {
        Id = id;
        Name = name;
        CountText = countText;
        // An empty count text hides the count badge; CountText must not be null, since its Length
        // is read here.
        HasCount = countText.Length > 0;
        PickCommand = pick;
    }

    public string   Id        { get; }
    public string   Name      { get; }
    public string   CountText { get; }
    public bool     HasCount  { get; }
    public ICommand PickCommand { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
