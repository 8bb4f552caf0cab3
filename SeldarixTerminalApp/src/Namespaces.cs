// ProductsViewModel and ProductFormRows import these namespaces but use no type from them; declaring
// them lets those using directives resolve.
namespace Seldarix.Terminal.App.Helpers { }
namespace Seldarix.Terminal.App.Models { }
// Likewise for Core namespaces imported by IReceiptPrintService, CustomersViewModel,
// CustomerDetailTabsViewModel, SalesReportTabViewModel and TransactionRows; an empty
// namespace is not carried in the Core assembly's metadata, so it is declared here.
namespace Seldarix.Terminal.Core.Receipts { }
namespace Seldarix.Terminal.Core.Pos { }
namespace Seldarix.Terminal.Core.Payments { }
namespace Seldarix.Terminal.Core.ViewModels { }
