using System.Windows;
using System.Windows.Controls;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views;

public partial class StockMovementsView : UserControl
{
    public StockMovementsView()
    {
        InitializeComponent();
        // Steal focus to the search box the first time the page becomes
        // visible, and every time its visibility flips on. The Dispatcher
        // delay handles the case where the UI hasn't finished laying out
        // when the visibility change fires.
        Loaded += (_, _) => FocusSearch();
        ProductSearchInput.IsVisibleChanged += OnSearchVisibleChanged;
    }

    private void OnSearchVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true) FocusSearch();
    }

    private void FocusSearch()
    {
        // Input priority runs the focus call after pending layout and render work, so the box can
        // take focus once it is shown.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
            new System.Action(() => ProductSearchInput.Focus()));
    }
}
