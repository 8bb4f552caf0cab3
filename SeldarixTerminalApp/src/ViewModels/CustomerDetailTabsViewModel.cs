/*
 * Turns one Customer record into display text for the customer detail tabs. A static helper
 * formats money, dates, points and star-sized grid widths. The Info tab view model reads the
 * customer's fields through that helper and shows a dash for blanks. The Addresses tab builds one
 * pre-formatted card per address when it is constructed. Neither tab view model re-reads the
 * Customer after construction, so a changed record needs new view models.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;
using Seldarix.Terminal.Core.ViewModels;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Formatting shared by the customer detail tabs — all invariant culture so the
/// output doesn't move with the machine locale.
/// </summary>
internal static class CustFmt
{
    /// <summary>
    /// A null amount reads as zero, so 1234.5 gives "₱1,234.50" and null gives "₱0.00", with the
    /// same separators on every machine.
    /// </summary>
    public static string Money(decimal? v) => "₱" + (v ?? 0m).ToString("N2", CultureInfo.InvariantCulture);

    public static string Date(DateTime? d) => DateFmt.Date(d, "—");

    public static string DateTime(DateTime? d) => DateFmt.DateTime(d, "—");

    public static string Points(decimal v) => v.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Star widths for the aging bar: null or negative amounts clamp to 0 so a segment never gets a
    /// negative width, and buckets of 300 and 100 share the bar 3:1.
    /// </summary>
    public static GridLength Weight(decimal? v) => new(Math.Max(0, (double)(v ?? 0m)), GridUnitType.Star);
}

/// <summary>
/// The Info tab: full contact block, credit summary, AR aging distribution,
/// and notes.
/// </summary>
public class CustomerInfoTabViewModel : CustomerTabBase
{
    private readonly Customer _customer;

    public CustomerInfoTabViewModel(Customer c, bool advanced, bool showPriceLevels)
    {
        _customer = c;
        Advanced = advanced;
        ShowPriceLevels = showPriceLevels;
    }

    public override string Title => "Info";

    public bool Advanced { get; }

    public bool ShowPriceLevels { get; }

    public string CustomerNo => _customer.CustomerNo ?? "—";
    /// <summary>
    /// Upper-cases only the first character and keeps the rest as stored, so "retail" becomes
    /// "Retail"; a blank or whitespace-only type shows a dash.
    /// </summary>
    public string TypeText => !string.IsNullOrWhiteSpace(_customer.Type) ? char.ToUpperInvariant(_customer.Type[0]) + _customer.Type[1..] : "—";
    public string Phone => Dash(_customer.Phone);
    public string Email => Dash(_customer.Email);
    public string Mobile => Dash(_customer.Mobile);
    /// <summary>
    /// Falls back to TaxId when Tin is blank; if both are blank the field shows a dash.
    /// </summary>
    public string Tin => Dash(string.IsNullOrWhiteSpace(_customer.Tin) ? _customer.TaxId : _customer.Tin);
    public string LtoLicenseNo => Dash(_customer.FdaLicenseNo);

    /// <summary>Full label of the preferred price level, or Default.</summary>
    public string PriceLevel => _customer.PreferredPriceLevel?.Name ?? "Default";

    public string Notes => Dash(_customer.Notes);

    /// <summary>
    /// Prefers OutstandingBalance, falls back to CurrentBalance, and shows ₱0.00 when both are
    /// null.
    /// </summary>
    public string Outstanding => CustFmt.Money(_customer.OutstandingBalance ?? _customer.CurrentBalance);
    public string AvailableCredit => CustFmt.Money(_customer.AvailableCredit);
    /// <summary>
    /// A null, zero or negative limit reads as "No limit" rather than "₱0.00".
    /// </summary>
    public string CreditLimit => _customer.CreditLimit is > 0 ? CustFmt.Money(_customer.CreditLimit) : "No limit";

    public string PaymentTerms => CustomerDetailViewModel.TermsLabel(_customer.PaymentTerms);

    /// <summary>
    /// When the customer has no Aging block, every bucket shows ₱0.00 and gets zero width.
    /// </summary>
    public string AgingCurrent => CustFmt.Money(_customer.Aging?.Current);
    public string Aging31 => CustFmt.Money(_customer.Aging?.Days31);
    public string Aging61 => CustFmt.Money(_customer.Aging?.Days61);
    public string Aging91 => CustFmt.Money(_customer.Aging?.Days91);

    public GridLength AgingCurrentWeight => CustFmt.Weight(_customer.Aging?.Current);
    public GridLength Aging31Weight => CustFmt.Weight(_customer.Aging?.Days31);
    public GridLength Aging61Weight => CustFmt.Weight(_customer.Aging?.Days61);
    public GridLength Aging91Weight => CustFmt.Weight(_customer.Aging?.Days91);

    private static string Dash(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s!;
}

/// <summary>
/// The Addresses tab: one read-only card per saved address.
/// </summary>
public class CustomerAddressesTabViewModel : CustomerTabBase
{
    public ObservableCollection<AddressCard> Addresses { get; } = new();

    public CustomerAddressesTabViewModel(Customer c)
    {
        // Cards are built once here; IsEmpty is read from the count and is not re-raised.
        foreach (var a in c.Addresses)
            Addresses.Add(new AddressCard(a));
    }

    public override string Title => "Addresses";

    public bool IsEmpty => Addresses.Count == 0;
}

/// <summary>
/// One address, pre-formatted for its read-only card.
/// </summary>
public class AddressCard
{
    public AddressCard(CustomerAddress a)
    {
        // Same first-letter capitalisation as the Info tab; a blank type falls back to "Address".
        TypeLabel = !string.IsNullOrWhiteSpace(a.Type) ? char.ToUpperInvariant(a.Type[0]) + a.Type[1..] : "Address";
        IsDefault = a.IsDefault;
        Line1 = a.AddressLine1 ?? "";
        Line2 = a.AddressLine2 ?? "";
        // The Has* flags let the card hide a row instead of leaving an empty line.
        HasLine2 = !string.IsNullOrWhiteSpace(a.AddressLine2);
        // Joins only the non-blank parts, so City "Makati", a blank State and Postal "1200" give
        // "Makati, 1200", and all three blank give an empty line.
        CityLine = string.Join(", ", new[] { a.City, a.State, a.PostalCode }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        HasCityLine = !string.IsNullOrWhiteSpace(CityLine);
        Country = a.Country ?? "";
        HasCountry = !string.IsNullOrWhiteSpace(a.Country);
    }

    public string TypeLabel { get; }
    public bool IsDefault { get; }
    public string Line1 { get; }
    public string Line2 { get; }
    public bool HasLine2 { get; }
    public string CityLine { get; }
    public bool HasCityLine { get; }
    public string Country { get; }
    public bool HasCountry { get; }
}
