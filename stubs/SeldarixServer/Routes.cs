// Part of the stand-in for the shop's backend server (see Program.cs).
namespace Seldarix.Stub.Server;

/// <summary>How the reply is wrapped — the shape the client's method reads it in.</summary>
enum Shape
{
    /// <summary>The client reads nothing; the record comes back under "data".</summary>
    None,
    /// <summary>The record itself (ReadAsync of one object).</summary>
    Item,
    /// <summary>The record under "data" (ReadNestedAsync "data" / ReadUnwrappedAsync).</summary>
    Data,
    /// <summary>The record under "payment".</summary>
    Payment,
    /// <summary>A page of records: data + total/current_page/last_page, also under meta.</summary>
    Page,
    /// <summary>A page nested under "data" (UsersPage, ExpiryListResponse).</summary>
    PageInData,
    /// <summary>A bare array of records.</summary>
    List,
}

delegate IResult Handler(Call call);

/// <summary>One endpoint: method, path under /api/v1 ({name} = a path parameter), the reply shape,
/// its own handler if it has one (else the generic handler), and whether it is open without a
/// session token.</summary>
sealed record Route(string Method, string Path, Shape Shape, Handler? Own, bool Open)
{
    public string[] Segments { get; } = Path.Trim('/').Split('/');
}

static class Routes
{
    private static Route R(string method, string path, Shape shape, Handler? own = null, bool open = false) =>
        new(method, path, shape, own, open);

    /// <summary>
    /// Every endpoint SeldarixApiClient calls, in the client's order, one line per method + path
    /// (the comment names the client methods). Not listed: the approve/reject URL an approval row
    /// carries, which ReviewApprovalAsync PATCHes as given.
    /// </summary>
    public static readonly Route[] Table =
    [
        R("POST",  "/auth/login",                                            Shape.Item, Auth.Login, open: true),         // LoginAsync
        R("GET",   "/auth/google/desktop-config",                            Shape.Item, open: true),                     // GetGoogleDesktopClientIdAsync
        R("POST",  "/auth/login/google/desktop",                             Shape.Item, Auth.GoogleLogin, open: true),   // GoogleLoginAsync
        R("POST",  "/auth/logout",                                           Shape.None, Auth.Logout),                    // LogoutAsync
        R("GET",   "/auth/heartbeat",                                        Shape.None, Auth.Heartbeat),                 // HeartbeatAsync
        R("GET",   "/auth/me",                                               Shape.Item, Auth.Me),                        // MeAsync
        R("POST",  "/pos/terminals/{terminalId}/enroll",                     Shape.Item, Auth.EnrollTerminal),            // EnrollTerminalAsync
        R("POST",  "/pos/device/enroll",                                     Shape.Item, Auth.EnrollDevice),              // EnrollDeviceAsync
        R("POST",  "/pos/pin-login",                                         Shape.Item, Auth.PinLogin, open: true),      // PinLoginAsync
        R("POST",  "/pos/pin-logout",                                        Shape.None, Auth.Logout),                    // PinLogoutAsync
        R("GET",   "/pos/products",                                          Shape.Page, Pos.Products),                   // GetPosProductsAsync
        R("GET",   "/pos/products/sync",                                     Shape.Item, Pos.CatalogSync),                // GetCatalogSyncPageAsync,GetCatalogByIdsAsync
        R("POST",  "/pos/products/{productId}/batches",                      Shape.Data),                                 // ResolveProductBatchAsync
        R("GET",   "/pos/price-snapshot",                                    Shape.Data, Pos.PriceSnapshot),              // GetPriceSnapshotAsync
        R("GET",   "/discount-types/for-module/pos",                         Shape.Page, Workspace.PosDiscountTypes),     // GetPosDiscountTypesAsync,GetDiscountTypesSyncAsync
        R("POST",  "/pos/validate-manager-pin",                              Shape.Item, Auth.ValidateManagerPin),        // ValidateManagerPinAsync
        R("GET",   "/pos/terminals",                                         Shape.Page, Workspace.Terminals),            // GetTerminalsAsync,ListPosTerminalsAsync
        R("GET",   "/admin/branches",                                        Shape.Page, Workspace.Branches),             // GetBranchesAsync,ListBranchesAsync
        R("GET",   "/admin/branches/{id}",                                   Shape.Data),                                 // GetBranchAsync
        R("POST",  "/admin/branches",                                        Shape.Data),                                 // CreateBranchAsync
        R("PUT",   "/admin/branches/{id}",                                   Shape.Data),                                 // UpdateBranchAsync
        R("DELETE","/admin/branches/{id}",                                   Shape.None),                                 // DeleteBranchAsync
        R("GET",   "/pos/sessions",                                          Shape.Page, Pos.Sessions),                   // GetSessionsAsync,ListPosSessionsAsync
        R("POST",  "/pos/sessions/open",                                     Shape.Item, Pos.OpenSession),                // OpenSessionAsync
        R("PATCH", "/pos/sessions/{sessionId}/close",                        Shape.Item, Pos.CloseSession),               // CloseSessionAsync
        R("GET",   "/pos/sessions/{id}/summary",                             Shape.Item, Pos.SessionSummary),             // GetPosSessionSummaryAsync
        R("POST",  "/pos/terminals",                                         Shape.None),                                 // CreatePosTerminalAsync
        R("PUT",   "/pos/terminals/{id}",                                    Shape.None),                                 // UpdatePosTerminalAsync
        R("DELETE","/pos/terminals/{id}",                                    Shape.None),                                 // DeletePosTerminalAsync
        R("GET",   "/inventory/warehouses",                                  Shape.Page),                                 // ListBranchWarehousesAsync,ListWarehousesAsync
        R("POST",  "/pos/transactions",                                      Shape.Item, Pos.CreateTransaction),          // CreateTransactionAsync
        R("GET",   "/search",                                                Shape.Item, Reports.Search),                 // GlobalSearchAsync
        R("GET",   "/customers",                                             Shape.Page, Customers.List),                 // SearchCustomersAsync,ListCustomersAsync
        R("POST",  "/customers",                                             Shape.Item, Customers.Create),               // CreateCustomerAsync,CreateCustomerAsync
        R("GET",   "/dashboard",                                             Shape.Item, Reports.Dashboard),              // GetDashboardAsync
        R("GET",   "/reports/sales/transactions",                            Shape.Page, Pos.SalesTransactions),          // ListSalesTransactionsAsync
        R("GET",   "/reports/sales/ar-payments",                             Shape.Page),                                 // ListArPaymentsAsync
        R("GET",   "/reports/sales",                                         Shape.Item),                                 // GetSalesReportSummaryAsync
        R("GET",   "/reports/sales/chart",                                   Shape.List),                                 // GetSalesChartAsync
        R("GET",   "/reports/sales/payment-methods",                         Shape.Item),                                 // GetSalesPaymentMethodsAsync
        R("GET",   "/reports/sales/print-data",                              Shape.Item),                                 // GetSalesPrintDataAsync
        R("GET",   "/reports/expenses/summary",                              Shape.Item),                                 // GetExpenseReportSummaryAsync
        R("GET",   "/reports/expenses/transactions",                         Shape.Page),                                 // ListExpenseReportTransactionsAsync
        R("GET",   "/reports/discounts",                                     Shape.Page),                                 // GetDiscountReportAsync
        R("GET",   "/reports/inventory/summary",                             Shape.Item),                                 // GetInventoryReportSummaryAsync
        R("GET",   "/reports/inventory/stock-levels",                        Shape.Page),                                 // ListInventoryStockLevelsAsync
        R("GET",   "/inventory",                                             Shape.Page),                                 // ListInventoryAsync
        R("GET",   "/inventory/low-stock",                                   Shape.Item),                                 // GetLowStockCountAsync
        R("GET",   "/inventory/batches/for-adjustment",                      Shape.Item),                                 // GetBatchesForAdjustmentAsync
        R("POST",  "/inventory/adjustments",                                 Shape.None),                                 // AdjustStockAsync
        R("GET",   "/inventory/adjustments",                                 Shape.Page),                                 // ListStockAdjustmentsAsync
        R("PATCH", "/inventory/adjustments/{id}/approve",                    Shape.None),                                 // ApproveAdjustmentAsync
        R("PATCH", "/inventory/adjustments/{id}/reject",                     Shape.None),                                 // RejectAdjustmentAsync
        R("GET",   "/inventory/movements",                                   Shape.Page),                                 // ListStockMovementsAsync
        R("GET",   "/inventory/expiry",                                      Shape.Page),                                 // ListExpiryBatchesAsync
        R("GET",   "/inventory/disposals",                                   Shape.Page),                                 // ListDisposalsAsync
        R("POST",  "/inventory/batches/{batchId}/dispose",                   Shape.None),                                 // DisposeBatchAsync
        R("PATCH", "/inventory/batches/{batchId}/disposals/{disposalId}/approve", Shape.None),                        // ApproveDisposalAsync
        R("PATCH", "/inventory/batches/{batchId}/disposals/{disposalId}/decline", Shape.None),                        // DeclineDisposalAsync
        R("GET",   "/approvals",                                             Shape.Page),                                 // GetApprovalsAsync
        R("GET",   "/approvals/counts",                                      Shape.Item),                                 // GetApprovalCountsAsync
        R("PATCH", "/pharmacy/purchase-orders/{id}/status",                  Shape.None),                                 // ReviewApprovalAsync
        R("GET",   "/inventory/goods-receipts",                              Shape.Page),                                 // ListGoodsReceiptsAsync
        R("GET",   "/inventory/goods-receipts/{id}",                         Shape.Data),                                 // GetGoodsReceiptAsync
        R("POST",  "/inventory/goods-receipts",                              Shape.Data),                                 // CreateGoodsReceiptAsync
        R("PUT",   "/inventory/goods-receipts/{id}",                         Shape.Data),                                 // UpdateGoodsReceiptAsync
        R("POST",  "/inventory/goods-receipts/{id}/confirm",                 Shape.Data),                                 // ConfirmGoodsReceiptAsync
        R("DELETE","/inventory/goods-receipts/{id}",                         Shape.None),                                 // DeleteGoodsReceiptAsync
        R("GET",   "/reports/inventory/near-expiry",                         Shape.Page),                                 // ListInventoryNearExpiryAsync
        R("GET",   "/reports/aging/summary",                                 Shape.Item),                                 // GetAgingReportSummaryAsync
        R("GET",   "/reports/aging/invoices",                                Shape.Page),                                 // ListAgingInvoicesAsync
        R("GET",   "/reports/customers/balances/summary",                    Shape.Item),                                 // GetCustomerBalancesSummaryAsync
        R("GET",   "/reports/customers/balances",                            Shape.Page),                                 // ListCustomerBalancesAsync
        R("GET",   "/pos/transactions/{id}",                                 Shape.Item, Pos.Transaction),                // GetPosTransactionAsync
        R("GET",   "/orders/{id}",                                           Shape.Item),                                 // GetOrderAsync
        R("GET",   "/invoices/{id}",                                         Shape.Item),                                 // GetInvoiceAsync
        R("GET",   "/orders/{orderId}/returnable-items",                     Shape.List),                                 // GetReturnableItemsAsync
        R("GET",   "/orders/{orderId}/returns",                              Shape.Page),                                 // ListOrderReturnsAsync
        R("POST",  "/orders/{orderId}/returns",                              Shape.Data),                                 // ProcessReturnAsync
        R("GET",   "/pos/transactions/{transactionId}/returnable-items",     Shape.List),                                 // GetPosReturnableItemsAsync
        R("GET",   "/pos/transactions/{transactionId}/returns",              Shape.Page),                                 // ListPosReturnsAsync
        R("POST",  "/pos/transactions/{transactionId}/returns",              Shape.Data),                                 // ProcessPosReturnAsync
        R("GET",   "/returns",                                               Shape.Page),                                 // ListAllReturnsAsync
        R("GET",   "/customers/{id}",                                        Shape.Item, Customers.Get),                  // GetCustomerAsync
        R("PUT",   "/customers/{id}",                                        Shape.Item, Customers.Update),               // UpdateCustomerAsync
        R("DELETE","/customers/{id}",                                        Shape.None),                                 // DeleteCustomerAsync
        R("GET",   "/products",                                              Shape.Page),                                 // ListProductsAsync
        R("GET",   "/products/{id}",                                         Shape.Item),                                 // GetProductAsync
        R("POST",  "/products",                                              Shape.Item),                                 // CreateProductAsync
        R("PUT",   "/products/{id}",                                         Shape.Item),                                 // UpdateProductAsync
        R("DELETE","/products/{id}",                                         Shape.None),                                 // DeleteProductAsync
        R("POST",  "/products/bulk-delete",                                  Shape.Item),                                 // BulkDeleteProductsAsync
        R("POST",  "/products/merge",                                        Shape.None),                                 // MergeProductsAsync
        R("GET",   "/products/{productId}/batches",                          Shape.Page),                                 // GetProductBatchesAsync
        R("PATCH", "/products/{productId}/batches/{batchId}",                Shape.Data),                                 // UpdateProductBatchDetailsAsync
        R("GET",   "/distribution/by-product/{productId}",                   Shape.Page),                                 // GetDistributionByProductAsync
        R("GET",   "/units",                                                 Shape.Page),                                 // GetUnitsAsync,ListMeasurementUnitsAsync
        R("POST",  "/units",                                                 Shape.Data),                                 // CreateMeasurementUnitAsync
        R("PATCH", "/units/{id}",                                            Shape.Data),                                 // UpdateMeasurementUnitAsync
        R("DELETE","/units/{id}",                                            Shape.None),                                 // DeleteMeasurementUnitAsync
        R("GET",   "/customers/{id}/statement",                              Shape.Item),                                 // GetCustomerStatementAsync
        R("GET",   "/customers/{customerId}/credit",                         Shape.Item),                                 // GetCreditAsync
        R("PUT",   "/customers/{customerId}/credit",                         Shape.Item),                                 // UpdateCreditAsync
        R("POST",  "/customers/{customerId}/credit/hold",                    Shape.Item),                                 // SetCreditHoldAsync
        R("POST",  "/customers/{customerId}/credit/adjust",                  Shape.Item),                                 // PostAdjustmentAsync
        R("POST",  "/customers/{customerId}/credit/reverse/{entryId}",       Shape.Item),                                 // ReverseEntryAsync
        R("GET",   "/customers/{customerId}/credit/ledger",                  Shape.Page),                                 // GetCreditLedgerAsync
        R("GET",   "/customers/{customerId}/credit/statement",               Shape.Item),                                 // GetCreditStatementAsync
        R("GET",   "/customers/{customerId}/credit/logs",                    Shape.List),                                 // GetCreditLogsAsync
        R("GET",   "/payments",                                              Shape.Page),                                 // GetCustomerPaymentsAsync
        R("GET",   "/payments/collections",                                  Shape.Page),                                 // GetCustomerPaymentCollectionsAsync,GetPaymentCollectionsAsync
        R("GET",   "/payments/checks",                                       Shape.Page),                                 // GetPaymentCollectionsAsync
        R("GET",   "/payments/{paymentId}/collection",                       Shape.Data),                                 // GetPaymentCollectionForPaymentAsync
        R("POST",  "/payments/customers/{customerId}/allocate",              Shape.Page),                                 // AllocatePaymentAsync
        R("GET",   "/invoices",                                              Shape.Page),                                 // GetPayableInvoicesAsync,ListInvoicesAsync
        R("GET",   "/payments/receipt",                                      Shape.Item),                                 // GetPaymentReceiptAsync
        R("GET",   "/credit-notes",                                          Shape.Page),                                 // ListCreditNotesAsync
        R("GET",   "/orders",                                                Shape.Page),                                 // ListOrdersAsync
        R("GET",   "/customers/{customerId}/credit-notes",                   Shape.Page),                                 // GetCustomerCreditNotesAsync
        R("POST",  "/credit-notes",                                          Shape.Data),                                 // CreateCreditNoteAsync
        R("POST",  "/credit-notes/{creditNoteId}/void",                      Shape.None),                                 // VoidCreditNoteAsync
        R("POST",  "/invoices/{invoiceId}/void-request",                     Shape.None),                                 // RequestInvoiceVoidAsync
        R("POST",  "/pos/transactions/{transactionId}/void-request",         Shape.None),                                 // RequestPosVoidAsync
        R("GET",   "/loyalty/customers/{customerId}",                        Shape.Item),                                 // GetLoyaltyAsync
        R("GET",   "/loyalty/customers/{customerId}/transactions",           Shape.Page),                                 // GetLoyaltyTransactionsAsync
        R("POST",  "/loyalty/customers/{customerId}/adjust",                 Shape.None),                                 // AdjustLoyaltyAsync
        R("GET",   "/distribution/by-customer/{customerId}",                 Shape.Page),                                 // GetDistributionByCustomerAsync
        R("GET",   "/distribution/records",                                  Shape.Page),                                 // ListDistributionRecordsAsync
        R("GET",   "/distribution/categories",                               Shape.Page),                                 // ListDistributionCategoriesAsync
        R("GET",   "/distribution/report",                                   Shape.Item),                                 // GetDistributionReportAsync,ExportDistributionBatchCsvAsync
        R("GET",   "/distribution/by-batch/{batchId}",                       Shape.Item),                                 // GetDistributionByBatchAsync
        R("POST",  "/distribution/recall/{batchId}",                         Shape.None),                                 // RecallDistributionBatchAsync
        R("GET",   "/products/categories",                                   Shape.Page),                                 // GetCategoriesAsync,ListProductCategoriesAsync
        R("GET",   "/products/categories/{id}",                              Shape.Item),                                 // GetProductCategoryAsync
        R("POST",  "/products/categories",                                   Shape.Item),                                 // CreateProductCategoryAsync
        R("PUT",   "/products/categories/{id}",                              Shape.Item),                                 // UpdateProductCategoryAsync
        R("DELETE","/products/categories/{id}",                              Shape.None),                                 // DeleteProductCategoryAsync
        R("GET",   "/price-levels",                                          Shape.Page),                                 // GetPriceLevelsAsync,ListPriceLevelsAsync
        R("POST",  "/price-levels",                                          Shape.Data),                                 // CreatePriceLevelAsync
        R("PUT",   "/price-levels/{id}",                                     Shape.Data),                                 // UpdatePriceLevelAsync
        R("DELETE","/price-levels/{id}",                                     Shape.None),                                 // DeletePriceLevelAsync
        R("POST",  "/price-levels/reorder",                                  Shape.None),                                 // ReorderPriceLevelsAsync
        R("GET",   "/discount-types",                                        Shape.Page),                                 // ListDiscountTypesAsync
        R("POST",  "/discount-types",                                        Shape.Data),                                 // CreateDiscountTypeAsync
        R("PATCH", "/discount-types/{id}",                                   Shape.Data),                                 // UpdateDiscountTypeAsync
        R("DELETE","/discount-types/{id}",                                   Shape.None),                                 // DeleteDiscountTypeAsync
        R("GET",   "/settings/tenant",                                       Shape.Data, Workspace.TenantSettings),       // GetTenantSettingsAsync
        R("PUT",   "/settings/tenant",                                       Shape.Data, Workspace.UpdateTenantSettings), // UpdateTenantSettingsAsync
        R("POST",  "/settings/tenant/logo",                                  Shape.None),                                 // UploadTenantLogoAsync
        R("DELETE","/settings/tenant/logo",                                  Shape.None),                                 // RemoveTenantLogoAsync
        R("GET",   "/settings/modules",                                      Shape.Item, Workspace.Modules),              // GetTenantModulesAsync
        R("GET",   "/scan-sessions/usage",                                   Shape.Data),                                 // GetScanUsageAsync
        R("GET",   "/loyalty/config",                                        Shape.Item),                                 // GetLoyaltyConfigAsync
        R("PUT",   "/loyalty/config",                                        Shape.None),                                 // UpdateLoyaltyConfigAsync
        R("POST",  "/settings/subscription/checkout",                        Shape.Data),                                 // CreateRenewalCheckoutAsync
        R("POST",  "/support/contact",                                       Shape.Item),                                 // ContactSupportAsync
        R("GET",   "/support/chat",                                          Shape.Item),                                 // GetSupportChatAsync
        R("POST",  "/support/chat/messages",                                 Shape.Item),                                 // SendSupportMessageAsync
        R("POST",  "/support/chat/read",                                     Shape.None),                                 // MarkSupportChatReadAsync
        R("PUT",   "/auth/profile/name",                                     Shape.Item),                                 // UpdateProfileNameAsync
        R("POST",  "/auth/profile/otp",                                      Shape.Item),                                 // RequestProfileOtpAsync
        R("PUT",   "/auth/profile/email",                                    Shape.Item),                                 // UpdateProfileEmailAsync
        R("PUT",   "/auth/profile/password",                                 Shape.Item),                                 // UpdateProfilePasswordAsync
        R("POST",  "/auth/renewal-checkout",                                 Shape.Data, open: true),                     // CreateTrialRenewalCheckoutAsync
        R("GET",   "/auth/subscription-plans",                               Shape.Page, open: true),                     // GetSubscriptionPlansAsync
        R("GET",   "/auth/subscription-notice",                              Shape.Data, Auth.SubscriptionNotice, open: true),// GetSubscriptionNoticeAsync
        R("GET",   "/settings/subscription/plans",                           Shape.Page),                                 // GetSubscriptionPlanOptionsAsync
        R("GET",   "/settings/subscription/payments",                        Shape.Page),                                 // GetSubscriptionPaymentsAsync
        R("POST",  "/orders",                                                Shape.Data),                                 // CreateOrderAsync
        R("POST",  "/orders/complete",                                       Shape.Data, Pos.CompleteOrder),              // CompleteOrderAsync
        R("PUT",   "/orders/{orderId}/status",                               Shape.Data),                                 // ConfirmOrderAsync,CancelOrderAsync
        R("POST",  "/orders/{orderId}/invoice",                              Shape.Data),                                 // GenerateInvoiceAsync
        R("GET",   "/orders/{orderId}/credit-check",                         Shape.Data),                                 // GetOrderCreditCheckAsync
        R("PATCH", "/orders/{orderId}/returns/{returnId}/approve",           Shape.None),                                 // ApproveOrderReturnAsync
        R("PATCH", "/orders/{orderId}/returns/{returnId}/reject",            Shape.None),                                 // RejectOrderReturnAsync
        R("POST",  "/invoices/{invoiceId}/send",                             Shape.Data),                                 // SendInvoiceAsync
        R("POST",  "/payments/invoices/{invoiceId}/apply",                   Shape.Payment),                              // ApplyPaymentAsync
        R("GET",   "/pos/customers/{customerId}/applicable-credits",         Shape.Page),                                 // GetApplicableCreditsAsync
        R("GET",   "/invoices/{invoiceId}/applicable-credits",               Shape.Page),                                 // GetInvoiceApplicableCreditsAsync
        R("GET",   "/expenses",                                              Shape.Page),                                 // ListExpensesAsync
        R("GET",   "/expenses/{id}",                                         Shape.Item),                                 // GetExpenseAsync
        R("POST",  "/expenses",                                              Shape.Item),                                 // CreateExpenseAsync
        R("PUT",   "/expenses/{id}",                                         Shape.Item),                                 // UpdateExpenseAsync
        R("DELETE","/expenses/{id}",                                         Shape.None),                                 // DeleteExpenseAsync
        R("PATCH", "/expenses/{id}/approve",                                 Shape.Item),                                 // ApproveExpenseAsync
        R("PATCH", "/expenses/{id}/reject",                                  Shape.Item),                                 // RejectExpenseAsync
        R("POST",  "/expenses/{id}/void-request",                            Shape.Data),                                 // RequestExpenseVoidAsync
        R("PATCH", "/expenses/{id}/void-approve",                            Shape.Data),                                 // ApproveExpenseVoidAsync
        R("PATCH", "/expenses/{id}/void-reject",                             Shape.Data),                                 // RejectExpenseVoidAsync
        R("GET",   "/expense-categories",                                    Shape.Page),                                 // ListExpenseCategoriesAsync
        R("GET",   "/expense-categories/{id}",                               Shape.Item),                                 // GetExpenseCategoryAsync
        R("POST",  "/expense-categories",                                    Shape.Item),                                 // CreateExpenseCategoryAsync
        R("PUT",   "/expense-categories/{id}",                               Shape.Item),                                 // UpdateExpenseCategoryAsync
        R("DELETE","/expense-categories/{id}",                               Shape.None),                                 // DeleteExpenseCategoryAsync
        R("GET",   "/inventory/suppliers",                                   Shape.Page),                                 // ListSuppliersAsync
        R("GET",   "/inventory/suppliers/{id}",                              Shape.Item),                                 // GetSupplierAsync
        R("POST",  "/inventory/suppliers",                                   Shape.Item),                                 // CreateSupplierAsync
        R("PUT",   "/inventory/suppliers/{id}",                              Shape.Item),                                 // UpdateSupplierAsync
        R("DELETE","/inventory/suppliers/{id}",                              Shape.None),                                 // DeleteSupplierAsync
        R("GET",   "/payment-methods",                                       Shape.Page, Workspace.PaymentMethods),       // GetPaymentMethodsAsync
        R("POST",  "/payment-methods",                                       Shape.Item),                                 // CreatePaymentMethodAsync
        R("PUT",   "/payment-methods/{id}",                                  Shape.Item),                                 // UpdatePaymentMethodAsync
        R("DELETE","/payment-methods/{id}",                                  Shape.None),                                 // DeletePaymentMethodAsync
        R("GET",   "/users",                                                 Shape.PageInData),                           // ListUsersAsync
        R("PUT",   "/users/{id}",                                            Shape.None),                                 // UpdateUserAsync
        R("PATCH", "/users/{id}/deactivate",                                 Shape.None),                                 // DeactivateUserAsync
        R("PATCH", "/users/{id}/reactivate",                                 Shape.None),                                 // ReactivateUserAsync
        R("PATCH", "/users/{id}/pos-pin",                                    Shape.None, Auth.SetPin),                    // SetPosPinAsync
        R("DELETE","/users/{id}/pos-pin",                                    Shape.None, Auth.ClearPin),                  // ClearPosPinAsync
        R("GET",   "/users/invitations",                                     Shape.Page),                                 // ListInvitationsAsync
        R("POST",  "/users/invite",                                          Shape.None),                                 // InviteUserAsync
        R("POST",  "/users/invitations/{id}/resend",                         Shape.None),                                 // ResendInvitationAsync
        R("DELETE","/users/invitations/{id}",                                Shape.None),                                 // CancelInvitationAsync
        R("GET",   "/admin/roles",                                           Shape.Page),                                 // ListRolesAsync
        R("GET",   "/admin/roles/permissions",                               Shape.Page),                                 // ListPermissionsAsync
        R("POST",  "/admin/roles",                                           Shape.Data),                                 // CreateRoleAsync
        R("PUT",   "/admin/roles/{id}/permissions",                          Shape.None),                                 // UpdateRolePermissionsAsync
        R("DELETE","/admin/roles/{id}",                                      Shape.None),                                 // DeleteRoleAsync
    ];

    /// <summary>The route for a request; when several templates fit, the one with the most fixed
    /// segments wins (so /products/categories is not read as /products/{id}).</summary>
    public static (Route? Route, Dictionary<string, string> Args) Match(string method, string path)
    {
        var segments = path.Trim('/').Split('/');
        Route? best = null;
        var bestFixed = -1;
        foreach (var route in Table)
        {
            if (!string.Equals(route.Method, method, StringComparison.OrdinalIgnoreCase)
                || route.Segments.Length != segments.Length)
            {
                continue;
            }

            var fixedCount = 0;
            var fits = true;
            for (var i = 0; i < segments.Length && fits; i++)
            {
                if (route.Segments[i].StartsWith('{')) continue;
                fits = route.Segments[i] == segments[i];
                fixedCount++;
            }

            if (fits && fixedCount > bestFixed)
            {
                best = route;
                bestFixed = fixedCount;
            }
        }

        var args = new Dictionary<string, string>();
        if (best is not null)
        {
            for (var i = 0; i < segments.Length; i++)
            {
                if (best.Segments[i].StartsWith('{'))
                {
                    args[best.Segments[i].Trim('{', '}')] = Uri.UnescapeDataString(segments[i]);
                }
            }
        }

        return (best, args);
    }
}
