using System.Collections.ObjectModel;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// The Distribution tab — the audit ledger of every distribution of this product, newest
/// first: recipient + license, lot, reference, quantity + channel, date, and a Recalled
/// flag (its own red badge, never collapsed into status). Where the Products grid
/// shows the lean worklist, this is the full ledger, lazy-loaded when the tab is shown.
/// Backed by <c>GET /api/v1/reports/distribution/by-product/{productId}</c>.
/// </summary>
public class ProductDistributionTabViewModel : ProductTabBase
{
    private readonly SeldarixApiClient _api;
    private readonly string _productId;

    public ObservableCollection<DistributionRow> Rows { get; } = new();

    public ProductDistributionTabViewModel(SeldarixApiClient api, string productId)
    {
        _api = api;
        _productId = productId;
    }

    public override string Title => "Distribution";

    public bool HasRows => Rows.Count > 0;
    /// <summary>
    /// Shows empty only after a load that worked and returned nothing.
    /// </summary>
    public bool IsEmpty => !IsLoading && !HasError && Rows.Count == 0;
    public string CountText => Rows.Count == 1 ? "1 record" : $"{Rows.Count} records";

    protected override async Task LoadAsync()
    {
        IsLoading = true;
        Error = "";
        try
        {
            // This product's distributions, newest first (API ordering), most recent page.
            var page = await _api.GetDistributionByProductAsync(_productId, page: 1, perPage: 50);

            // Cleared only after the fetch succeeds, so a failed reload keeps the earlier records.
            Rows.Clear();
            foreach (var r in page.Data)
                Rows.Add(new DistributionRow(r));
        }
        catch (SeldarixApiException ex)
        {
            Error = ex.Message;
        }
        catch (Exception)
        {
            Error = "Couldn't reach the server to load distribution records.";
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(HasRows));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CountText));
        }
    }

    public class DistributionRow
    {
        public DistributionRow(DistributionSnapshotRow r)
        {
            Recipient = string.IsNullOrWhiteSpace(r.RecipientName) ? "—" : r.RecipientName!;
            // LicenseNo is always a string, and HasLicense decides whether it shows.
            LicenseNo = r.RecipientLicenseNo ?? "";
            HasLicense = !string.IsNullOrWhiteSpace(r.RecipientLicenseNo);
            // FDA lot-traceability: a distribution may carry no lot.
            LotNumber = string.IsNullOrWhiteSpace(r.LotNumber) ? "No lot" : r.LotNumber!;
            ReferenceNo = string.IsNullOrWhiteSpace(r.ReferenceNo) ? "—" : r.ReferenceNo!;
            IsRecalled = r.IsRecalled;
            var qty = ProductDetailViewModel.Qty(r.Quantity);
            // The unit is added only when present, e.g. "12" plus "box" gives "12 box".
            QuantityText = string.IsNullOrWhiteSpace(r.Unit) ? qty : $"{qty} {r.Unit}";
            ChannelLabel = string.IsNullOrWhiteSpace(r.Channel)
                ? "—"
                : char.ToUpperInvariant(r.Channel![0]) + r.Channel[1..];
            DateText = DateFmt.DateTime(r.DistributedAt);
            Branch = string.IsNullOrWhiteSpace(r.WarehouseName) ? "—" : r.WarehouseName!;
        }

        public string Recipient { get; }
        public string LicenseNo { get; }
        public bool HasLicense { get; }
        public string LotNumber { get; }
        public string ReferenceNo { get; }
        public bool IsRecalled { get; }
        public string QuantityText { get; }
        public string ChannelLabel { get; }
        public string DateText { get; }
        public string Branch { get; }
    }
}
