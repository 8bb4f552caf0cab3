/*
 * Code-behind for the discount types view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Seldarix.Terminal.App.Views;

public partial class DiscountTypesView : UserControl
{
    public DiscountTypesView() => InitializeComponent();
}
