/*
 * Code-behind that only loads the control's XAML-defined content when constructed.
 */
using System.Windows.Controls;

namespace Seldarix.Terminal.App.Views;

public partial class ExpiryTrackingView : UserControl
{
    public ExpiryTrackingView()
    {
        InitializeComponent();
    }
}
