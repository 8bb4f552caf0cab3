/*
 * Code-behind for the dispose batch view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Seldarix.Terminal.App.Views;

public partial class DisposeBatchView : UserControl
{
    public DisposeBatchView() => InitializeComponent();
}
