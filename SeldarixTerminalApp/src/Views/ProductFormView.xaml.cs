/*
 * Moves keyboard focus to the product name box whenever the bound ProductFormViewModel raises
 * FocusNameRequested. On each data context change the handler is taken off the old view model and
 * put on the new one. The box is found by a depth-first walk of the visual tree for the first
 * TextBox whose Tag is "ProductName".
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views;

public partial class ProductFormView : UserControl
{
    public ProductFormView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is ProductFormViewModel old)
                old.FocusNameRequested -= FocusName;

            if (e.NewValue is ProductFormViewModel vm)
                vm.FocusNameRequested += FocusName;
        };
    }

    private void FocusName()
    {
        var box = Find(this);
        box?.Focus();
        box?.BringIntoView();
    }

    private static TextBox? Find(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is TextBox { Tag: "ProductName" } box)
                return box;

            // Searching deeper before trying the next sibling makes the first tagged box in
            // depth-first order win.
            if (Find(child) is { } hit)
                return hit;
        }

        return null;
    }
}
