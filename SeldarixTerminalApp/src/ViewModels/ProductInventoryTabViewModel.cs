/*
 * Builds the Inventory tab once, in the constructor, from the inventory list already on the
 * product it is given; nothing here loads or refreshes later. A single pass turns each location
 * into a row of pre-formatted text while summing on-hand and reserved quantities, and Available is
 * derived from those two sums.
 */
using System.Collections.ObjectModel;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// The Inventory tab — stock balances across warehouses, straight off the detail payload
/// (no fetch of its own). Totals are rolled up client-side from the rows.
/// </summary>
public class ProductInventoryTabViewModel : ProductTabBase
{
    public ObservableCollection<InventoryRow> Rows { get; } = new();

    public ProductInventoryTabViewModel(Product p)
    {
        // Both totals start at zero, so a product with no inventory rows shows zero for on hand,
        // reserved and available.
        decimal totalOnHand = 0, totalReserved = 0;
        foreach (var i in p.Inventory)
        {
            Rows.Add(new InventoryRow(i));
            totalOnHand += i.QtyOnHand;
            totalReserved += i.QtyReserved;
        }

        TotalOnHandText = ProductDetailViewModel.Qty(totalOnHand);
        TotalReservedText = ProductDetailViewModel.Qty(totalReserved);
        // Available is not clamped: 10 on hand with 12 reserved passes -2 to Qty.
        AvailableText = ProductDetailViewModel.Qty(totalOnHand - totalReserved);
    }

    public override string Title => "Inventory";

    public bool HasRows => Rows.Count > 0;
    /// <summary>
    /// Unlike the fetching tabs, emptiness depends only on the row count, since there is no loading
    /// or error state here.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0;
    public string CountText => Rows.Count == 1 ? "1 location" : $"{Rows.Count} locations";

    public string TotalOnHandText { get; }
    public string TotalReservedText { get; }
    public string AvailableText { get; }

    public class InventoryRow
    {
        public InventoryRow(ProductInventoryRow i)
        {
            // A missing warehouse or a blank name both show an em dash.
            Warehouse = string.IsNullOrWhiteSpace(i.Warehouse?.Name) ? "—" : i.Warehouse!.Name;
            OnHandText = ProductDetailViewModel.Qty(i.QtyOnHand);
            ReservedText = ProductDetailViewModel.Qty(i.QtyReserved);
            ReorderText = i.ReorderPoint is { } rp ? ProductDetailViewModel.Qty(rp) : "—";
            AvgCostText = i.AvgCost is { } avg ? ProductDetailViewModel.Money(avg) : "—";
        }

        public string Warehouse { get; }
        public string OnHandText { get; }
        public string ReservedText { get; }
        public string ReorderText { get; }
        public string AvgCostText { get; }
    }
}
