/*
 * Turns one dashboard response into the home page's display state. Populate sets the KPI card
 * properties, rebuilds the chart through BuildChart, then clears and refills each list by wrapping
 * every server record in a row class. Each row class does all its formatting once in its
 * constructor and exposes only read-only properties, so a row never changes after it is built. The
 * top-product and aging bars take a denominator that Populate computes and passes into every row.
 * Populate ends by announcing all the card figures in one batch.
 */
using System;
using System.Globalization;
using System.Linq;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels
{
    public partial class DashboardViewModel
    {
        /// <summary>Fills the home page's cards, chart and lists from one dashboard response.</summary>
        private void Populate(DashboardResponse dashboard)
        {
            // Every section below reads the response without null checks, so Summary, its nested
            // figures and each list must be present.
            DashboardSummary summary = dashboard.Summary;

            // ----- KPI cards -----
            DashboardRevenue revenue = summary.Revenue;
            RevenueValue = Money(revenue.Current);
            // With no percent, the trend line is hidden and its text is empty. A change of exactly
            // 0 prints "0% vs previous period" with no sign.
            HasRevenueTrend = revenue.ChangePercent.HasValue;
            // A missing or unrecognised trend counts as up; only "down", in any letter case, turns
            // the arrow down. The direction comes from Trend, not from the sign of ChangePercent.
            RevenueTrendUp = !string.Equals(revenue.Trend, "down", StringComparison.OrdinalIgnoreCase);
            // For example, a 12.5% rise reads "+12.5% vs previous period".
            RevenueTrendText = revenue.ChangePercent is { } change
                ? (change > 0 ? "+" : change < 0 ? "-" : "") + Math.Abs(change).ToString("0.#", CultureInfo.InvariantCulture)
                  + "% vs previous period"
                : "";

            NetProfitPositive = summary.Profit >= 0;
            // The sign goes in front of the formatted amount instead of being passed to Money: a
            // profit of -1500 becomes "-" followed by Money(1500). NetProfitPositive counts zero
            // as positive.
            NetProfitValue = (summary.Profit < 0 ? "-" : "") + Money(Math.Abs(summary.Profit));

            SalesValue = Money(summary.Sales.Total);
            SalesSubtitle = BuildSalesSubtitle(summary.Sales);

            DashboardInventoryCounts counts = summary.InventoryAlerts;
            // The card total adds four counts, including Expired, but the alert list below is
            // filled from only three groups, so this figure and InventoryAlertCountText can
            // differ.
            int alertTotal = counts.OutOfStock + counts.LowStock + counts.ExpiringSoon + counts.Expired;
            InventoryAlertsValue = alertTotal.ToString("N0", CultureInfo.InvariantCulture);
            InventoryAlertsSubtitle = BuildInventoryAlertsSubtitle(counts);
            NearExpiryCount = counts.ExpiringSoon;

            // ----- Revenue chart -----
            BuildChart(dashboard.RevenueChart);

            // ----- Lists -----
            RecentCollections.Clear();
            // Each list is cleared before it is refilled, so calling Populate again replaces rows
            // instead of appending them. Each Has… flag is set after its list is filled, so an
            // empty response hides that section.
            foreach (DashboardCollection collection in dashboard.RecentCollections.Data)
            {
                RecentCollections.Add(new DashboardCollectionRow(collection));
            }
            HasCollections = RecentCollections.Count > 0;

            TopProducts.Clear();
            List<DashboardTopProduct> products = dashboard.TopProducts.Data;
            // Bars are scaled against the best seller, so the top row is always full width.
            decimal topRevenue = products.Count > 0 ? products.Max(p => p.TotalRevenue) : 0m;
            // Rank is the one-based position in the order the server sent; rows are not re-sorted
            // by revenue. With revenues of 2000 and 500, the second row's bar is 500 / 2000 = 25%.
            for (int i = 0; i < products.Count; i++)
            {
                TopProducts.Add(new DashboardTopProductRow(products[i], i + 1, topRevenue));
            }
            HasTopProducts = TopProducts.Count > 0;

            RecentActivity.Clear();
            foreach (DashboardActivity activity in dashboard.RecentActivity.Data)
            {
                RecentActivity.Add(new DashboardActivityRow(activity));
            }
            HasActivity = RecentActivity.Count > 0;

            // Out of stock first, then low stock, then lots near expiry.
            InventoryAlerts.Clear();
            foreach (DashboardInventoryItem item in dashboard.InventoryAlerts.OutOfStock)
            {
                InventoryAlerts.Add(new DashboardInventoryRow(item, DashboardInventoryRow.OutOfStock));
            }
            foreach (DashboardInventoryItem item in dashboard.InventoryAlerts.LowStock)
            {
                InventoryAlerts.Add(new DashboardInventoryRow(item, DashboardInventoryRow.LowStock));
            }
            foreach (DashboardInventoryItem item in dashboard.InventoryAlerts.NearExpiry)
            {
                InventoryAlerts.Add(new DashboardInventoryRow(item, DashboardInventoryRow.NearExpiry));
            }
            HasInventoryAlerts = InventoryAlerts.Count > 0;
            InventoryAlertCountText = InventoryAlerts.Count.ToString("N0", CultureInfo.InvariantCulture);

            // ----- Receivables -----
            DashboardOutstandingAr ar = dashboard.OutstandingAr;
            ArTotalValue = Money(ar.TotalOutstanding);
            ArAging.Clear();
            // Shares are taken against the sum of the buckets, not TotalOutstanding, so buckets of
            // 300 and 100 give 75% and 25% whatever the headline total is.
            decimal agingTotal = ar.Aging.Sum(b => b.Amount);
            foreach (DashboardAgingBucket bucket in ar.Aging)
            {
                ArAging.Add(new DashboardAgingRow(bucket, agingTotal));
            }
            ArTopUnpaid.Clear();
            foreach (DashboardTopUnpaid unpaid in ar.TopUnpaid)
            {
                ArTopUnpaid.Add(new DashboardTopUnpaidRow(unpaid));
            }
            HasArTopUnpaid = ArTopUnpaid.Count > 0;

            // The figures above are plain properties, so each is announced here.
            OnPropertyChanged(nameof(RevenueValue));
            OnPropertyChanged(nameof(RevenueTrendText));
            OnPropertyChanged(nameof(HasRevenueTrend));
            OnPropertyChanged(nameof(RevenueTrendUp));
            OnPropertyChanged(nameof(NetProfitValue));
            OnPropertyChanged(nameof(NetProfitPositive));
            OnPropertyChanged(nameof(SalesValue));
            OnPropertyChanged(nameof(SalesSubtitle));
            OnPropertyChanged(nameof(InventoryAlertsValue));
            OnPropertyChanged(nameof(InventoryAlertsSubtitle));
            OnPropertyChanged(nameof(NearExpiryCount));
            // NearExpiryCountText and HasNearExpiry are not assigned above; they are announced
            // together with NearExpiryCount.
            OnPropertyChanged(nameof(NearExpiryCountText));
            OnPropertyChanged(nameof(HasNearExpiry));
            OnPropertyChanged(nameof(HasCollections));
            OnPropertyChanged(nameof(HasTopProducts));
            OnPropertyChanged(nameof(HasActivity));
            OnPropertyChanged(nameof(HasInventoryAlerts));
            OnPropertyChanged(nameof(InventoryAlertCountText));
            OnPropertyChanged(nameof(ArTotalValue));
            OnPropertyChanged(nameof(HasArTopUnpaid));
        }
    }

    /// <summary>One payment or sale in the "Recent collections" list.</summary>
    public class DashboardCollectionRow
    {
        /// <summary>
        /// Copies one server record and turns null text into "", so the bindings never receive
        /// null. The reference has two forms: Reference is empty when missing, and ReferenceText
        /// shows "—" for display.
        /// </summary>
        public DashboardCollectionRow(DashboardCollection c)
        {
            Type = c.Type;
            Reference = c.Reference ?? "";
            ReferenceText = string.IsNullOrWhiteSpace(c.Reference) ? "—" : c.Reference;
            Label = c.Label ?? "";
            // Amounts get a peso sign and invariant grouping with two decimals: 1234.5 gives
            // "₱1,234.50".
            AmountText = "₱" + c.Amount.ToString("N2", CultureInfo.InvariantCulture);
            Status = c.Status ?? "";
            // Only the first letter is upper-cased and the rest is kept as sent: "paid" gives
            // "Paid" and "PARTIAL" stays "PARTIAL".
            StatusLabel = string.IsNullOrWhiteSpace(c.Status) ? "" : char.ToUpperInvariant(c.Status[0]) + c.Status[1..];
            StatusColor = c.StatusColor ?? "";
            Date = c.Date;
            DateText = DateFmt.Date(c.Date);
            DrawerSource = c.DrawerSource ?? "";
            DrawerId = c.DrawerId ?? "";
            // A row opens only when the server says what to open.
            CanOpen = DrawerSource.Length > 0 && DrawerId.Length > 0;
        }

        public string Type { get; }
        public string Reference { get; }
        public string ReferenceText { get; }
        public string Label { get; }
        public string AmountText { get; }
        public string Status { get; }
        public string StatusLabel { get; }
        public string StatusColor { get; }
        public DateTime? Date { get; }
        public string DateText { get; }
        public string DrawerSource { get; }
        public string DrawerId { get; }
        public bool CanOpen { get; }
    }

    /// <summary>One best-selling product, ranked, with a bar scaled to the top seller.</summary>
    public class DashboardTopProductRow
    {
        /// <summary>
        /// topRevenue is the highest revenue in the list. When it is zero or below, every bar is 0,
        /// which avoids dividing by zero.
        /// </summary>
        public DashboardTopProductRow(DashboardTopProduct p, int rank, decimal topRevenue)
        {
            Rank = rank;
            ProductId = p.ProductId ?? "";
            Name = string.IsNullOrWhiteSpace(p.ProductName) ? "—" : p.ProductName;
            Sku = p.ProductSku ?? "";
            // Trailing zeros are dropped: 1234.50 gives "1,234.5 sold" and 3 gives "3 sold".
            QtyText = p.TotalQty.ToString("#,0.##", CultureInfo.InvariantCulture) + " sold";
            RevenueText = "₱" + p.TotalRevenue.ToString("N2", CultureInfo.InvariantCulture);
            SharePct = topRevenue > 0 ? (double)(p.TotalRevenue / topRevenue) * 100 : 0;
        }

        public int Rank { get; }
        public string ProductId { get; }
        public string Name { get; }
        public string Sku { get; }
        public bool HasSku => Sku.Length > 0;
        public string QtyText { get; }
        public string RevenueText { get; }
        public double SharePct { get; }
    }

    /// <summary>One entry of the "Recent activity" feed.</summary>
    public class DashboardActivityRow
    {
        public DashboardActivityRow(DashboardActivity a)
        {
            Type = a.Type;
            Icon = a.Icon ?? "";
            Color = a.Color ?? "";
            Title = a.Title ?? "";
            Subtitle = a.Subtitle ?? "";
            // HasAmount and AmountText both come from the one nullable Amount, so the amount text
            // is empty exactly when HasAmount is false.
            HasAmount = a.Amount.HasValue;
            AmountText = a.Amount is { } amount ? "₱" + amount.ToString("N2", CultureInfo.InvariantCulture) : "";
            Status = a.Status ?? "";
            OccurredAt = a.OccurredAt;
            TimeText = DateFmt.DateTime(a.OccurredAt, "");
            Reference = a.Reference ?? "";
            DrawerSource = a.DrawerSource ?? "";
            DrawerId = a.DrawerId ?? "";
            // As with the collection rows, an entry opens only when both a drawer source and a
            // drawer ID were sent.
            CanOpen = DrawerSource.Length > 0 && DrawerId.Length > 0;
        }

        public string Type { get; }
        public string Icon { get; }
        public string Color { get; }
        public string Title { get; }
        public string Subtitle { get; }
        public bool HasAmount { get; }
        public string AmountText { get; }
        public string Status { get; }
        public DateTime? OccurredAt { get; }
        public string TimeText { get; }
        public string Reference { get; }
        public string DrawerSource { get; }
        public string DrawerId { get; }
        public bool CanOpen { get; }
    }

    /// <summary>One stock alert: an item out of stock, below its reorder point, or a lot
    /// nearing expiry.</summary>
    public class DashboardInventoryRow
    {
        /// <summary>
        /// Populate passes one of these kind values, and the constructor's switch uses it to pick
        /// the label, tone, quantity and detail.
        /// </summary>
        public const string OutOfStock = "out_of_stock";
        public const string LowStock = "low_stock";
        public const string NearExpiry = "near_expiry";

        public DashboardInventoryRow(DashboardInventoryItem i, string kind)
        {
            Kind = kind;
            string product = string.IsNullOrWhiteSpace(i.ProductName) ? "—" : i.ProductName;
            // A variant name is appended after a middle dot: product "Rice" with variant "5kg"
            // reads "Rice · 5kg". A blank product name shows as "—".
            Name = string.IsNullOrWhiteSpace(i.VariantName) ? product : product + " · " + i.VariantName;
            Sku = i.Sku ?? "";
            Warehouse = string.IsNullOrWhiteSpace(i.WarehouseName) ? "—" : i.WarehouseName;
            // Any kind other than OutOfStock or LowStock takes the near-expiry branch, not just
            // NearExpiry.
            switch (kind)
            {
                case OutOfStock:
                    KindLabel = "Out of stock";
                    Tone = "red";
                    QtyText = Qty(i.QtyOnHand);
                    Detail = i.ReorderPoint is { } outReorder ? "Reorder at " + Qty(outReorder) : "";
                    break;
                case LowStock:
                    KindLabel = "Low stock";
                    Tone = "amber";
                    QtyText = Qty(i.QtyOnHand);
                    Detail = i.ReorderPoint is { } reorder ? "Reorder at " + Qty(reorder) : "";
                    break;
                default:
                    KindLabel = "Near expiry";
                    Tone = "amber";
                    // For a lot, the remaining quantity is shown, and QtyOnHand is used when the
                    // remaining quantity is not sent.
                    QtyText = Qty(i.RemainingQuantity ?? i.QtyOnHand);
                    string lot = string.IsNullOrWhiteSpace(i.LotNumber) ? "No lot" : "Lot " + i.LotNumber;
                    // A null day count falls back to the expiry date, and every negative count
                    // reads "expired". For example, lot 7 with 5 days left reads "Lot 7 · expires
                    // in 5 days", and a lot with no number at 0 days reads "No lot · expires
                    // today".
                    string days = i.DaysUntilExpiry switch
                    {
                        null => DateFmt.Date(i.ExpiryDate),
                        < 0 => "expired",
                        0 => "expires today",
                        1 => "expires in 1 day",
                        { } n => $"expires in {n} days",
                    };
                    Detail = lot + " · " + days;
                    break;
            }
        }

        public string Kind { get; }
        public string KindLabel { get; }
        public string Tone { get; }
        public string Name { get; }
        public string Sku { get; }
        public string Warehouse { get; }
        public string QtyText { get; }
        public string Detail { get; }
        public bool HasDetail => Detail.Length > 0;

        private static string Qty(decimal value) => value.ToString("#,0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>One receivables aging bucket, with its share of the total outstanding.</summary>
    public class DashboardAgingRow
    {
        public DashboardAgingRow(DashboardAgingBucket b, decimal total)
        {
            Label = b.Label;
            AmountText = "₱" + b.Amount.ToString("N2", CultureInfo.InvariantCulture);
            // The singular is used only for exactly one; 0 and 2 both take "invoices".
            CountText = b.Count == 1 ? "1 invoice" : $"{b.Count:N0} invoices";
            // total is the bucket sum passed in by Populate. When it is zero or below, every share
            // is 0.
            SharePct = total > 0 ? (double)(b.Amount / total) * 100 : 0;
        }

        public string Label { get; }
        public string AmountText { get; }
        public string CountText { get; }
        public double SharePct { get; }
    }

    /// <summary>One customer among those owing the most; opens the customer's detail.</summary>
    public class DashboardTopUnpaidRow
    {
        public DashboardTopUnpaidRow(DashboardTopUnpaid t)
        {
            CustomerId = t.CustomerId ?? "";
            Name = string.IsNullOrWhiteSpace(t.CustomerName) ? "—" : t.CustomerName;
            InvoiceCountText = t.InvoiceCount == 1 ? "1 invoice" : $"{t.InvoiceCount:N0} invoices";
            OutstandingText = "₱" + t.Outstanding.ToString("N2", CultureInfo.InvariantCulture);
            // Without a customer ID, the row cannot open the customer's detail.
            CanOpen = CustomerId.Length > 0;
        }

        public string CustomerId { get; }
        public string Name { get; }
        public string InvoiceCountText { get; }
        public string OutstandingText { get; }
        public bool CanOpen { get; }
    }
}
