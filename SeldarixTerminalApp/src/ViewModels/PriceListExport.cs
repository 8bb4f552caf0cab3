using System.Globalization;
using System.Text;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>CSV + printable-report export of the price list. The selling price is the product's (or variant's)
/// own selling price; the tier columns show each level's saved per-product price only.</summary>
public static class PriceListExport
{
    private static List<Line> Flatten(IEnumerable<Product> products)
    {
        var lines = new List<Line>();
        foreach (var p in products)
        {
            // Only product-level rows tied to a price level: one price per product per level.
            var tiers = p.PriceLevelsData
                .Where(d => d.VariantId == null && d.PriceLevelId != null)
                .GroupBy(d => d.PriceLevelId!)
                .ToDictionary(g => g.Key, g => g.First().Price);
            var cat = p.Category?.Name ?? "";
            // A null variant list is treated as no variants, giving a single plain product line.
            var variants = p.Variants ?? new List<ProductVariant>();
            // Variant lines get an empty tier map, so their level columns print blank; level
            // prices appear only on the product's header line.
            if (variants.Count > 0)
            {
                // No single price for a product with variants (each has its own): header row has no price.
                lines.Add(new Line { Barcode = p.Barcode ?? "", Name = p.Name, Variant = "", Category = cat,
                    Price = null, TierPrices = tiers, IsHeader = true });
                foreach (var v in variants)
                    lines.Add(new Line { Barcode = v.Barcode ?? "", Name = p.Name, Variant = v.Name ?? "",
                        Category = cat, Price = v.SellingPrice, TierPrices = new(), IsHeader = false });
            }
            else
            {
                lines.Add(new Line { Barcode = p.Barcode ?? "", Name = p.Name, Variant = "", Category = cat,
                    Price = p.SellingPrice, TierPrices = tiers, IsHeader = false });
            }
        }
        return lines;
    }

    /// <summary>One product (or one variant) of the report, flattened for a CSV row <em>or</em> a printed-table row.
    /// <see cref="TierPrices"/> maps a <c>PriceLevel.Id</c> → the price this line has at that level; the price-level
    /// columns are dynamic, so each pass looks the level up by id and tolerates a missing price (<c>—</c> on screen,
    /// an empty CSV cell). A product with one or more variants outputs one header line (<see cref="IsHeader"/>, no
    /// <see cref="Price"/> — there is no single price) followed by one line per variant.</summary>
    private sealed class Line
    {
        public string Barcode = "", Name = "", Variant = "", Category = "";
        public decimal? Price;
        public Dictionary<string, decimal> TierPrices = new();
        public bool IsHeader;
    }

    public static string BuildCsv(IEnumerable<Product> products, IReadOnlyList<PriceTierColumn> tiers)
    {
        var sb = new StringBuilder();
        var header = new List<string> { "Barcode", "Product Name", "Variant", "Category", "Selling Price" };
        // Level names go into the header unquoted, unlike the data cells, so a comma in a name
        // shifts the columns.
        header.AddRange(tiers.Select(t => t.Name));
        sb.Append(string.Join(",", header)).Append('\n');
        foreach (var line in Flatten(products))
        {
            var row = new List<string> { Csv(line.Barcode), Csv(line.Name), Csv(line.Variant), Csv(line.Category),
                line.Price is decimal price ? F2(price) : "" };
            // Columns follow the order of tiers; a level with no saved price yields an empty cell,
            // so every row has the same column count.
            row.AddRange(tiers.Select(t => line.TierPrices.TryGetValue(t.Id, out var d) ? F2(d) : ""));
            sb.Append(string.Join(",", row)).Append('\n');
        }
        return sb.ToString();
    }

    public static string BuildPrintHtml(IEnumerable<Product> products, string headerName,
        bool includeBasePrice, IReadOnlyList<PriceTierColumn> tiers)
    {
        // One rendering shared by every tier cell — table rows and product headers alike.
        string TierCells(Dictionary<string, decimal> map) =>
            string.Concat(tiers.Select(t =>
                $"<td class=\"num\">{(map.TryGetValue(t.Id, out var d) ? Php(d) : "—")}</td>"));

        // Materialised once because the products are enumerated twice, for the rows and for the
        // count in the header line.
        var productList = products.ToList();
        var priceHeads = string.Concat(tiers.Select(t => $"<th class=\"num\">{HtmlEscape(t.Name)}</th>"));
        string baseHead = includeBasePrice ? "<th class=\"num\">Selling Price</th>" : "";
        var rows = new StringBuilder();
        foreach (var line in Flatten(productList))
        {
            if (line.IsHeader)
            {
                // Multi-variant product: one header row carrying the shared tier prices, then its variants.
                rows.Append($"<tr class=\"grp\"><td colspan=\"2\" class=\"prod\">{HtmlEscape(line.Name)}</td>")
                    .Append($"<td class=\"cat\">{HtmlEscape(line.Category)}</td>")
                    .Append(includeBasePrice ? "<td></td>" : "")
                    .Append(TierCells(line.TierPrices))
                    .Append("</tr>");
                continue;
            }
            var nameCls = string.IsNullOrEmpty(line.Variant) ? "prod" : "vname";
            var displayName = string.IsNullOrEmpty(line.Variant) ? line.Name : line.Variant;
            var baseCell = includeBasePrice
                ? $"<td class=\"num\">{(line.Price is decimal bp ? Php(bp) : "—")}</td>"
                : "";
            rows.Append($"<tr><td class=\"sku\">{HtmlEscape(line.Barcode)}</td>")
                .Append($"<td class=\"{nameCls}\">{HtmlEscape(displayName)}</td>")
                .Append($"<td class=\"cat\">{HtmlEscape(line.Category)}</td>")
                .Append(baseCell)
                .Append(TierCells(line.TierPrices))
                .Append("</tr>");
        }
        // The timestamp uses the en-PH culture, matching the peso amounts, regardless of the
        // machine's culture.
        var generated = $"Generated: {HtmlEscape(DateTime.Now.ToString("g", CultureInfo.GetCultureInfo("en-PH")))}";
        var headerPart = string.IsNullOrWhiteSpace(headerName) ? "" : $" &nbsp;·&nbsp; {HtmlEscape(headerName)}";
        // The count is of products, not printed rows, so variants do not add to it.
        var meta = $"{generated}{headerPart} &nbsp;·&nbsp; {productList.Count} product{(productList.Count != 1 ? "s" : "")}";
        // B&W report: product cells wrap but the SKU column never does (so the barcode stays on one line);
        // price columns stay one-line numerics.
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><title>Product Price List</title>"
            + "<style>*{box-sizing:border-box;margin:0;padding:0}"
            + "body{font-family:Arial,sans-serif;font-size:12px;color:#000;padding:24px}"
            + "h1{font-size:18px;font-weight:700;margin-bottom:4px}"
            + ".meta{font-size:11px;color:#000;margin-bottom:16px}"
            + "table{width:100%;border-collapse:collapse}"
            + "th{text-align:left;padding:6px 10px;font-size:10px;text-transform:uppercase;letter-spacing:.06em;border-bottom:2px solid #000}"
            + "td{padding:5px 10px;border-bottom:1px solid #000;vertical-align:middle}"
            + ".num{text-align:right;font-variant-numeric:tabular-nums}"
            + ".sku{font-family:monospace;font-size:11px;white-space:nowrap}"
            + ".prod{font-weight:500}"
            + ".vname{padding-left:20px}"   // indent a variant under its parent product row
            + ".cat{font-size:11px}"
            + ".grp td{font-weight:700;border-top:2px solid #000}"
            + "@media print{body{padding:0}}</style></head><body>"
            + "<h1>Product Price List</h1>"
            + $"<p class=\"meta\">{meta}</p>"
            + "<table><thead><tr><th>Barcode</th><th>Product / Variant</th><th>Category</th>" + baseHead + priceHeads + "</tr></thead>"
            + $"<tbody>{rows}</tbody></table>"
            + "<script>window.onload=function(){setTimeout(function(){window.print();},300);};</script></body></html>";
    }

    /// <summary>
    /// Every text cell is quoted, with inner quotes doubled, so commas and quotes in names stay
    /// within one cell.
    /// </summary>
    private static string Csv(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
    private static string F2(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Ampersand is replaced first; doing it later would double-escape the entities just inserted.
    /// </summary>
    private static string HtmlEscape(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    /// <summary>
    /// Thousands separators are added, e.g. 1234.5 becomes ₱1,234.50.
    /// </summary>
    private static string Php(decimal v) => "₱" + v.ToString("#,##0.00", CultureInfo.InvariantCulture);
}
