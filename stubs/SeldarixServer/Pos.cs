// Part of the stand-in for the shop's backend server (see Program.cs).
using System.Text.Json.Nodes;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Stub.Server;

/// <summary>The till: the POS catalog and price snapshot, register sessions, sales (POS
/// transactions) and completed orders.</summary>
static class Pos
{
    // --- catalog ----------------------------------------------------------

    /// <summary>A stored product (the admin Product shape) as a POS catalog row, with its updated_at.</summary>
    public static JsonObject CatalogRow(JsonObject product)
    {
        var p = product.To<Product>();
        PosPriceTier Tier(ProductPriceLevelData level) => new()
        {
            PriceLevelId = level.PriceLevelId,
            Code = level.PriceLevelCode,
            Name = level.PriceLevelName ?? "",
            Price = level.Price,
            IsDefault = level.IsDefault,
        };

        var row = Json.ToNode(new PosProduct
        {
            Id = p.Id,
            Sku = p.Sku,
            Barcode = p.Barcode,
            Category = p.Category?.Name,
            Name = p.Name,
            Price = p.SellingPrice,
            TaxRate = product["tax_rate"] is JsonObject tax
                ? new PosTaxRate { Id = tax.Str("id") ?? p.TaxRateId ?? "", Rate = tax.Dec("rate") }
                : null,
            TrackBatches = p.TrackBatches,
            BaseUnit = p.BaseUnit,
            PurchasePackUnit = p.PurchasePackUnit,
            PurchasePackSize = p.PurchasePackSize,
            TotalStock = p.TotalStock ?? 0m,
            HasVariants = p.Variants.Count > 0,
            PriceTiers = p.PriceLevelsData.Where(l => l.VariantId is null).Select(Tier).ToList(),
            Variants = p.Variants.Select(v => new PosVariant
            {
                Id = v.Id,
                Sku = v.Sku,
                Barcode = v.Barcode,
                Name = v.Name ?? p.Name,
                Price = v.SellingPrice,
                PriceTiers = p.PriceLevelsData.Where(l => l.VariantId == v.Id).Select(Tier).ToList(),
            }).ToList(),
        });
        row["updated_at"] = product.Str("updated_at");
        return row;
    }

    private static bool Active(JsonObject row) => row.Bool("is_active", true);

    public static IResult Products(Call call)
    {
        var rows = call.Store.Rows("products")
            .Where(p => Active(p) && Json.Matches(p, call.Query("search")))
            .OrderBy(p => p.Str("name"))
            .Select(CatalogRow);
        return Reply.Json(Reply.Page(rows, call, 40));
    }

    /// <summary>
    /// Catalog sync. With ids[] the named products (ids not found come back as removed); else
    /// a page of the products changed since "since" (all of them without it), the ids deleted or
    /// deactivated since then, and the server time to resume from.
    /// </summary>
    public static IResult CatalogSync(Call call)
    {
        var store = call.Store;
        var serverTime = Store.Now();
        var products = store.Rows("products");
        var ids = call.Http.Request.Query["ids[]"].Where(id => !string.IsNullOrEmpty(id)).Select(id => id!).ToHashSet();
        if (ids.Count > 0)
        {
            var found = products.Where(p => Active(p) && ids.Contains(p.Str("id")!)).ToList();
            return Reply.Json(new JsonObject
            {
                ["current_page"] = 1,
                ["last_page"] = 1,
                ["data"] = new JsonArray(found.Select(p => (JsonNode)CatalogRow(p)).ToArray()),
                ["removed_ids"] = Ids(ids.Except(found.Select(p => p.Str("id")!))),
                ["server_time"] = serverTime,
            });
        }

        var since = Json.ParseTime(call.Query("since"));
        var changed = products.Where(p => since is null || p.Time("updated_at") > since).ToList();
        var page = Reply.Page(changed.Where(Active).OrderBy(p => p.Str("updated_at")).Select(CatalogRow), call, 100);
        page["removed_ids"] = since is null
            ? new JsonArray()
            : Ids(store.RemovedSince("products", since.Value).Concat(changed.Where(p => !Active(p)).Select(p => p.Str("id")!)));
        page["server_time"] = serverTime;
        return Reply.Json(page);
    }

    /// <summary>The current price list as a versioned snapshot; a new version only when a price changed.</summary>
    public static IResult PriceSnapshot(Call call)
    {
        var store = call.Store;
        var payload = new JsonArray(store.Rows("products").Where(Active).Select(p => (JsonNode)new JsonObject
        {
            ["product_id"] = p.Str("id"),
            ["price"] = p.Dec("selling_price"),
            ["price_tiers"] = CatalogRow(p)["price_tiers"]!.DeepClone(),
        }).ToArray());

        var last = store.PriceSnapshots.LastOrDefault();
        if (last is null || last["payload"]!.ToJsonString() != payload.ToJsonString())
        {
            var version = store.PriceSnapshots.Count + 1;
            last = new JsonObject
            {
                ["id"] = $"price-snapshot-{version}",
                ["version"] = version,
                ["created_at"] = Store.Now(),
                ["payload"] = payload,
            };
            store.PriceSnapshots.Add(last);
        }

        return Reply.Json(new JsonObject { ["data"] = last.DeepClone() });
    }

    // --- register sessions ----------------------------------------------------

    /// <summary>Sessions, newest first; status "open"/"closed" ("active" reads as open).</summary>
    public static IResult Sessions(Call call)
    {
        var status = call.Query("status") is "active" ? "open" : call.Query("status");
        var rows = call.Store.Rows("pos/sessions")
            .Where(s => status is null || s.Str("status") == status)
            .OrderByDescending(s => s.Str("opened_at"))
            .Select(s => SessionRow(call.Store, s));
        return Reply.Json(Reply.Page(rows, call));
    }

    public static IResult OpenSession(Call call)
    {
        var store = call.Store;
        var terminal = store.Find("pos/terminals", call.Body.Str("terminal_id"));
        if (terminal is null || !Active(terminal))
        {
            return Reply.Invalid("terminal_id", "Choose an active terminal.");
        }

        if (store.Rows("pos/sessions").Any(s => s.Str("terminal_id") == terminal.Str("id") && s.Str("status") == "open"))
        {
            return Reply.Error(409, $"{terminal.Str("name")} already has an open session.", "SESSION_ALREADY_OPEN");
        }

        var openingCash = call.Body.Dec("opening_cash");
        if (openingCash < 0)
        {
            return Reply.Invalid("opening_cash", "The opening cash cannot be negative.");
        }

        var session = store.Add("pos/sessions", new JsonObject
        {
            ["session_no"] = store.Next($"PS-{DateTime.Now:yyyyMMdd}"),
            ["terminal_id"] = terminal.Str("id"),
            ["cashier_id"] = call.User.Str("id"),
            ["branch_id"] = terminal.Str("branch_id"),
            ["opening_cash"] = openingCash,
            ["status"] = "open",
            ["opened_at"] = Store.Now(),
        });
        return Reply.Json(SessionRow(store, session), 201);
    }

    /// <summary>Closes a session against the cash the drawer should hold: opening cash plus cash
    /// taken (net of change) on the session's sales.</summary>
    public static IResult CloseSession(Call call)
    {
        var session = call.Store.Find("pos/sessions", call.Args["sessionId"]);
        if (session is null) return Reply.NotFound("Session");
        if (session.Str("status") != "open")
        {
            return Reply.Error(422, "This session is already closed.", "SESSION_CLOSED");
        }

        var summary = Summary(call.Store, session);
        var closingCash = call.Body.Dec("closing_cash");
        session["status"] = "closed";
        session["closed_at"] = Store.Now();
        session["closing_cash"] = closingCash;
        session["expected_cash"] = summary.ExpectedCash;
        session["cash_variance"] = closingCash - summary.ExpectedCash;
        session["notes"] = call.Body.Str("notes");
        session["updated_at"] = Store.Now();
        return Reply.Json(new JsonObject
        {
            ["data"] = SessionRow(call.Store, session),
            ["summary"] = Json.ToNode(summary),
        });
    }

    public static IResult SessionSummary(Call call) =>
        call.Store.Find("pos/sessions", call.Args["id"]) is { } session
            ? Reply.Json(Summary(call.Store, session))
            : Reply.NotFound("Session");

    private static PosSessionSummary Summary(Store store, JsonObject session)
    {
        var all = store.Rows("pos/transactions").Where(t => t.Str("session_id") == session.Str("id")).ToList();
        var sales = all.Where(t => t.Str("status") == "completed").ToList();
        var voided = all.Where(t => t.Str("status") == "voided").ToList();
        var payments = sales.SelectMany(Payments).ToList();
        var change = sales.Sum(t => t.Dec("change_given"));
        var byMethod = payments
            .GroupBy(p => p["payment_method"].Str("id"))
            .Select(g => new PosSalesByMethod
            {
                Type = g.First()["payment_method"].Str("type"),
                Name = g.First()["payment_method"].Str("name") ?? "",
                Amount = g.Sum(p => p.Dec("amount")) - (g.First()["payment_method"].Str("type") == "cash" ? change : 0m),
            })
            .ToList();
        var cashIn = byMethod.Where(m => m.Type == "cash").Sum(m => m.Amount);
        return new PosSessionSummary
        {
            TransactionCount = sales.Count,
            VoidCount = voided.Count,
            VoidAmount = voided.Sum(t => t.Dec("total_amount")),
            TotalSales = sales.Sum(t => t.Dec("total_amount")),
            GrossSales = sales.Sum(t => t.Dec("total_amount")),
            OpeningCash = session.Dec("opening_cash"),
            ExpectedCash = session.Dec("opening_cash") + cashIn,
            SalesByMethod = byMethod,
        };
    }

    private static IEnumerable<JsonObject> Payments(JsonObject transaction) =>
        (transaction["payments"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();

    private static JsonObject SessionRow(Store store, JsonObject session)
    {
        var row = session.DeepClone().AsObject();
        var terminal = store.Find("pos/terminals", session.Str("terminal_id"));
        var sales = store.Rows("pos/transactions")
            .Where(t => t.Str("session_id") == session.Str("id") && t.Str("status") == "completed")
            .ToList();
        row["terminal"] = terminal is null ? null : new JsonObject { ["id"] = terminal.Str("id"), ["name"] = terminal.Str("name") };
        row["cashier"] = UserRef(store, session.Str("cashier_id"));
        row["transactions_count"] = sales.Count;
        row["total_sales"] = sales.Sum(t => t.Dec("total_amount"));
        return row;
    }

    public static JsonObject? UserRef(Store store, string? userId) =>
        store.Find("users", userId) is { } user
            ? new JsonObject { ["id"] = user.Str("id"), ["first_name"] = user.Str("first_name"), ["last_name"] = user.Str("last_name") }
            : null;

    // --- sales ------------------------------------------------------------------

    /// <summary>
    /// Records a sale: the lines at the prices sent, the payments (which must cover the total),
    /// change, VAT contained in the prices, and each product's stock lowered by the quantity sold.
    /// A repeated Idempotency-Key returns the sale the first request made.
    /// </summary>
    public static IResult CreateTransaction(Call call)
    {
        var store = call.Store;
        var key = call.Header("Idempotency-Key");
        if (key is not null && store.Idempotent.TryGetValue("pos/transactions|" + key, out var doneId)
            && store.Find("pos/transactions", doneId) is { } done)
        {
            return Reply.Json(done.DeepClone());
        }

        var request = call.BodyAs<CreateTransactionRequest>();
        JsonObject? session = null;
        if (!string.IsNullOrEmpty(request.SessionId) && (session = store.Find("pos/sessions", request.SessionId)) is null)
        {
            return Reply.Invalid("session_id", "The register session was not found.");
        }

        if (request.Items.Count == 0) return Reply.Invalid("items", "Add at least one item.");

        var lines = new List<(JsonObject Product, TransactionItemPayload Item, decimal Gross, decimal Discount)>();
        for (var i = 0; i < request.Items.Count; i++)
        {
            var item = request.Items[i];
            var product = store.Find("products", item.ProductId);
            if (product is null) return Reply.Invalid($"items.{i}.product_id", $"Product {item.ProductId} was not found.");
            if (item.Quantity <= 0) return Reply.Invalid($"items.{i}.quantity", "The quantity must be more than zero.");
            lines.Add((product, item, Json.Money(item.Quantity * item.UnitPrice), Json.Money(item.DiscountAmount ?? 0m)));
        }

        var payments = new List<(JsonObject Method, decimal Amount)>();
        for (var i = 0; i < request.Payments.Count; i++)
        {
            var method = store.Find("payment-methods", request.Payments[i].PaymentMethodId);
            if (method is null) return Reply.Invalid($"payments.{i}.payment_method_id", "Unknown payment method.");
            payments.Add((method, request.Payments[i].Amount));
        }

        var subtotal = lines.Sum(l => l.Gross);
        var discount = lines.Sum(l => l.Discount);
        var total = subtotal - discount;
        var tendered = payments.Sum(p => p.Amount);
        if (tendered < total)
        {
            return Reply.Error(422, $"The payment ({tendered:0.00}) does not cover the total ({total:0.00}).",
                "PAYMENT_SHORT", new() { ["payments"] = ["The payment does not cover the total."] });
        }

        var customer = store.Find("customers", request.CustomerId);
        var discountType = store.Find("discount-types", request.DiscountTypeId);
        var transaction = new PosTransaction
        {
            TransactionNo = store.Next($"POS-{DateTime.Now:yyyyMMdd}"),
            TransactedAt = Json.ParseTime(request.TransactedAt)?.UtcDateTime ?? DateTime.UtcNow,
            Status = "completed",
            Subtotal = subtotal,
            DiscountAmount = discount,
            TaxAmount = lines.Sum(l => l.Product["tax_rate"] is JsonObject rate
                ? Json.Money((l.Gross - l.Discount) * rate.Dec("rate") / (100m + rate.Dec("rate")))
                : 0m),
            TotalAmount = total,
            CashTendered = payments.Where(p => p.Method.Str("type") == "cash").Sum(p => p.Amount),
            AmountTendered = tendered,
            ChangeGiven = tendered - total,
            DiscountType = DiscountRef(discountType)!,
            CustomerName = request.CustomerName ?? Customers.DisplayName(customer)!,
            DiscountIdNumber = request.DiscountIdNumber,
            Customer = customer is null ? null! : new TransactionCustomer { FirstName = customer.Str("first_name")!, LastName = customer.Str("last_name")! },
            Cashier = new OrderUser { Id = call.User.Str("id"), FirstName = call.User.Str("first_name"), LastName = call.User.Str("last_name") },
            Items = lines.Select(l => new PosTransactionItem
            {
                ProductName = l.Product.Str("name") ?? "",
                Quantity = l.Item.Quantity,
                Unit = l.Product.Str("base_unit")!,
                UnitPrice = l.Item.UnitPrice,
                DiscountAmount = l.Discount,
                LineTotal = l.Gross - l.Discount,
                DiscountType = DiscountRef(store.Find("discount-types", l.Item.DiscountTypeId))!,
                DiscountIdNumber = l.Item.DiscountIdNumber,
            }).ToList(),
            Payments = payments.Select(p => new PosTransactionPayment { PaymentMethod = p.Method.To<PaymentMethod>(), Amount = p.Amount }).ToList(),
        };

        var row = Json.ToNode(transaction);
        row.Remove("id");
        row["source"] = "pos";
        row["session_id"] = session.Str("id");
        row["branch_id"] = session.Str("branch_id") ?? call.Header("X-Branch-Id");
        row["customer_id"] = customer.Str("id");
        row["cashier_id"] = call.User.Str("id");
        row["price_snapshot_id"] = request.PriceSnapshotId;
        row["offline"] = request.Offline;
        var items = row["items"]!.AsArray();
        for (var i = 0; i < lines.Count; i++)
        {
            items[i]!["product_id"] = lines[i].Product.Str("id");
            items[i]!["variant_id"] = lines[i].Item.VariantId;
        }

        foreach (var line in lines)
        {
            line.Product["total_stock"] = line.Product.Dec("total_stock") - line.Item.Quantity;
            line.Product["updated_at"] = Store.Now();
        }

        store.Add("pos/transactions", row);
        if (key is not null)
        {
            store.Idempotent["pos/transactions|" + key] = row.Str("id")!;
        }

        return Reply.Json(row.DeepClone(), 201);
    }

    private static DiscountTypeRef? DiscountRef(JsonObject? type) => type is null
        ? null
        : new DiscountTypeRef { Id = type.Str("id")!, Name = type.Str("name")!, Code = type.Str("code")! };

    /// <summary>One sale by id or by its transaction number.</summary>
    public static IResult Transaction(Call call)
    {
        var id = call.Args["id"];
        var row = call.Store.Rows("pos/transactions").FirstOrDefault(t => t.Str("id") == id || t.Str("transaction_no") == id);
        return row is null ? Reply.NotFound("Transaction") : Reply.Json(row.DeepClone());
    }

    /// <summary>The Sales screen's feed: POS sales and orders in the from–to dates (local),
    /// newest first, filtered by search, source and void status.</summary>
    public static IResult SalesTransactions(Call call)
    {
        var store = call.Store;
        var from = DateOnly.TryParse(call.Query("from"), out var f) ? f : DateOnly.MinValue;
        var to = DateOnly.TryParse(call.Query("to"), out var t) ? t : DateOnly.MaxValue;
        var source = call.Query("source") is { } s && s != "all" ? s : null;
        var voided = call.Query("voided") ?? "include";

        var sales = store.Rows("pos/transactions").Select(x => (Row: x, Source: "pos",
            Entry: new SalesTransaction
            {
                Id = x.Str("id")!,
                ReferenceNo = x.Str("transaction_no")!,
                TransactedAt = x.Time("transacted_at")?.UtcDateTime,
                CustomerName = x.Str("customer_name") ?? "Walk-in",
                TotalAmount = x.Dec("total_amount"),
                Status = x.Str("status")!,
                PaymentStatus = "paid",
                VoidStatus = x.Str("void_status")!,
                ItemCount = (x["items"] as JsonArray)?.Count,
            }));
        var orders = store.Rows("orders").Select(x => (Row: x, Source: "order",
            Entry: new SalesTransaction
            {
                Id = x.Str("id")!,
                ReferenceNo = x.Str("order_no")!,
                TransactedAt = x.Time("created_at")?.UtcDateTime,
                CustomerName = Customers.DisplayName(x["customer"] as JsonObject)!,
                TotalAmount = x.Dec("total"),
                Status = x.Str("status")!,
                PaymentStatus = x.Str("payment_status")!,
                VoidStatus = x.Str("void_status")!,
                ItemCount = (x["items"] as JsonArray)?.Count,
            }));

        var rows = sales.Concat(orders)
            .Where(x => source is null || x.Source == source)
            .Where(x => x.Entry.TransactedAt is { } at
                        && DateOnly.FromDateTime(at.ToLocalTime()) is var day && day >= from && day <= to)
            .Where(x => voided switch
            {
                "only" => x.Entry.Status == "voided",
                "exclude" => x.Entry.Status != "voided",
                "pending" => x.Entry.VoidStatus == "pending",
                _ => true,
            })
            .Where(x => Json.Matches(x.Row, call.Query("search")))
            .OrderByDescending(x => x.Entry.TransactedAt)
            .Select(x =>
            {
                var node = Json.ToNode(x.Entry);
                node["branch_name"] = store.Find("admin/branches", x.Row.Str("branch_id"))?.Str("name");
                node["source"] = x.Source;
                return node;
            });
        return Reply.Json(Reply.Page(rows, call));
    }

    // --- orders -----------------------------------------------------------------

    /// <summary>
    /// An order delivered and invoiced in one step, with its first payment when one is taken.
    /// A repeated Idempotency-Key returns what the first request made.
    /// </summary>
    public static IResult CompleteOrder(Call call)
    {
        var store = call.Store;
        var key = call.Header("Idempotency-Key");
        JsonObject Result(JsonObject order) => new()
        {
            ["data"] = new JsonObject
            {
                ["order"] = order.DeepClone(),
                ["invoice"] = store.Find("invoices", order.Str("invoice_id"))?.DeepClone(),
            },
        };
        if (key is not null && store.Idempotent.TryGetValue("orders/complete|" + key, out var doneId)
            && store.Find("orders", doneId) is { } done)
        {
            return Reply.Json(Result(done));
        }

        var request = call.BodyAs<CompleteOrderRequest>();
        var customer = store.Find("customers", request.CustomerId);
        if (customer is null) return Reply.Invalid("customer_id", "Choose a customer.");
        if (request.Items.Count == 0) return Reply.Invalid("items", "Add at least one item.");

        var items = new JsonArray();
        decimal subtotal = 0m, lineDiscounts = 0m;
        for (var i = 0; i < request.Items.Count; i++)
        {
            var item = request.Items[i];
            var product = store.Find("products", item.ProductId);
            if (product is null) return Reply.Invalid($"items.{i}.product_id", $"Product {item.ProductId} was not found.");
            var gross = Json.Money(item.Quantity * item.UnitPrice);
            var lineDiscount = Json.Money(item.DiscountAmount ?? 0m);
            subtotal += gross;
            lineDiscounts += lineDiscount;
            items.Add(new JsonObject
            {
                ["quantity"] = item.Quantity,
                ["unit"] = item.Unit ?? product.Str("base_unit"),
                ["unit_price"] = item.UnitPrice,
                ["discount_amount"] = lineDiscount,
                ["line_total"] = gross - lineDiscount,
                ["product"] = new JsonObject { ["id"] = product.Str("id"), ["name"] = product.Str("name"), ["sku"] = product.Str("sku") },
            });
        }

        var discount = lineDiscounts + (request.DiscountAmount ?? 0m);
        var shipping = request.ShippingAmount ?? 0m;
        var total = subtotal - discount + shipping;
        var method = store.Find("payment-methods", request.PaymentMethodId);
        var paid = method is null ? 0m : Math.Min(request.Amount ?? 0m, total);
        var paymentStatus = paid >= total ? "paid" : paid > 0 ? "partial" : "unpaid";
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var createdBy = UserRef(store, call.User.Str("id"));
        var branch = store.Find("admin/branches", call.Header("X-Branch-Id"));

        var order = store.Add("orders", new JsonObject
        {
            ["order_no"] = store.Next("ORD"),
            ["status"] = "delivered",
            ["customer_id"] = customer.Str("id"),
            ["customer"] = customer.DeepClone(),
            ["created_by"] = createdBy?.DeepClone(),
            ["branch_id"] = branch?.Str("id"),
            ["branch"] = branch is null ? null : new JsonObject { ["id"] = branch.Str("id"), ["name"] = branch.Str("name") },
            ["subtotal"] = subtotal,
            ["discount_amount"] = discount,
            ["shipping_amount"] = shipping,
            ["tax_amount"] = 0m,
            ["total"] = total,
            ["amount_paid"] = paid,
            ["amount_due"] = total - paid,
            ["payment_status"] = paymentStatus,
            ["order_date"] = request.OrderDate ?? today,
            ["delivered_at"] = Store.Now(),
            ["notes"] = request.Notes,
            ["items"] = items.DeepClone(),
        });
        var invoice = store.Add("invoices", new JsonObject
        {
            ["invoice_no"] = store.Next("INV"),
            ["order_id"] = order.Str("id"),
            ["order"] = new JsonObject { ["id"] = order.Str("id"), ["order_no"] = order.Str("order_no") },
            ["issue_date"] = today,
            ["status"] = paymentStatus,
            ["customer_id"] = customer.Str("id"),
            ["customer"] = customer.DeepClone(),
            ["created_by"] = createdBy?.DeepClone(),
            ["subtotal"] = subtotal,
            ["discount_amount"] = discount,
            ["tax_amount"] = 0m,
            ["total"] = total,
            ["amount_paid"] = paid,
            ["amount_due"] = total - paid,
            ["items"] = items.DeepClone(),
            ["payments"] = new JsonArray(),
        });

        if (paid > 0)
        {
            var payment = store.Add("payments", new JsonObject
            {
                ["payment_no"] = store.Next("PAY"),
                ["customer_id"] = customer.Str("id"),
                ["invoice_id"] = invoice.Str("id"),
                ["amount"] = paid,
                ["payment_date"] = request.PaymentDate ?? today,
                ["payment_method"] = method!.DeepClone(),
                ["reference_no"] = request.ReferenceNo,
                ["cash_tendered"] = request.AmountTendered,
                ["change_amount"] = request.AmountTendered is { } tendered ? Math.Max(0m, tendered - paid) : null,
                ["created_by"] = createdBy?.DeepClone(),
            });
            invoice["payments"]!.AsArray().Add(payment.DeepClone());
        }

        order["invoice_id"] = invoice.Str("id");
        order["invoice"] = invoice.DeepClone();
        order["invoices"] = new JsonArray(invoice.DeepClone());
        if (key is not null)
        {
            store.Idempotent["orders/complete|" + key] = order.Str("id")!;
        }

        return Reply.Json(Result(order), 201);
    }

    private static JsonArray Ids(IEnumerable<string> ids) => new(ids.Distinct().Select(id => (JsonNode)id).ToArray());
}
