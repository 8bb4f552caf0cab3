/*
 * Backs the merge-products modal, with one option per product passed in, each carrying an IsTarget
 * flag. The dialog listens for IsTarget changes on every option and re-raises Target, HasTarget
 * and Summary. Target is the first flagged option, so if several are flagged, the earliest in the
 * list wins. Confirm and Cancel are callbacks set by the caller; the dialog does no API work
 * itself, and the caller reports progress through IsBusy and ErrorMessage.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Merge-products modal: pick which of the selected products to keep; the rest merge into it.</summary>
public sealed class MergeProductsDialogViewModel : ViewModelBase
{
    public ObservableCollection<MergeProductOption> Options { get; } = new();
    private string _errorMessage = "";
    public Action? Confirm;
    public Action? Cancel;

    public MergeProductsDialogViewModel(IReadOnlyList<Product> products)
    {
        foreach (var p in products)
        {
            var option = new MergeProductOption(p);
            option.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(MergeProductOption.IsTarget)) return;
                OnPropertyChanged(nameof(Target));
                OnPropertyChanged(nameof(HasTarget));
                OnPropertyChanged(nameof(Summary));
                CommandManager.InvalidateRequerySuggested();
            };
            Options.Add(option);
        }
        // Confirm needs a chosen target, and both buttons are disabled while IsBusy is set.
        ConfirmCommand = new RelayCommand(_ => Confirm?.Invoke(), _ => HasTarget && !IsBusy);
        CancelCommand = new RelayCommand(_ => Cancel?.Invoke(), _ => !IsBusy);
    }

    public Product? Target => Options.FirstOrDefault(o => o.IsTarget)?.Product;
    public bool HasTarget => Target != null;
    public string Summary
    {
        get
        {
            var target = Target;
            if (target == null) return "Select the product to keep; the others are merged into it.";
            // Assumes exactly one target; for example, three products give "2 product(s) will be
            // merged into …".
            return $"{Options.Count - 1} product(s) will be merged into {target.Name}. All their transactions, stock and batches move to it and the others are removed. This cannot be undone.";
        }
    }
    public bool IsBusy
    {
        get => _isBusy;
        set { if (SetProperty(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); }
    }
    private bool _isBusy;
    public string ErrorMessage
    {
        get => _errorMessage;
        set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);
    public RelayCommand ConfirmCommand { get; }
    public RelayCommand CancelCommand { get; }
}

/// <summary>One selectable row in the merge dialog — a product and whether it's the keep target.</summary>
public sealed class MergeProductOption : ViewModelBase
{
    public MergeProductOption(Product product)
    {
        Product = product;
        // A trackable product with no stock value shows "Stock 0", and 12.5 shows "Stock 12.5"
        // with a dot in every culture. Any IsTrackable value other than true shows "Not tracked".
        StockText = product.IsTrackable switch
        {
            true => "Stock " + (product.TotalStock ?? 0).ToString("0.##", CultureInfo.InvariantCulture),
            _ => "Not tracked",
        };
    }

    public Product Product { get; }
    public string Name => string.IsNullOrWhiteSpace(Product.Name) ? "—" : Product.Name;
    /// <summary>
    /// Shows the barcode when one is set, otherwise the SKU, otherwise an empty string.
    /// </summary>
    public string Sku => string.IsNullOrWhiteSpace(Product.Barcode) ? (Product.Sku ?? "") : Product.Barcode!;
    public string StockText { get; }
    public bool IsTarget
    {
        get => _isTarget;
        set => SetProperty(ref _isTarget, value);
    }
    private bool _isTarget;
}
