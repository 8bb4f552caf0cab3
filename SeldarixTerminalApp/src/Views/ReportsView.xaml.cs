/*
 * Only loads this control's XAML in the constructor and adds no logic of its own.
 */
using System.Windows.Controls;
namespace Seldarix.Terminal.App.Views;

public partial class ReportsView : UserControl
{
    public ReportsView() { InitializeComponent(); }
}
