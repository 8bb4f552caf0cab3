/*
 * Only loads this control's XAML in the constructor and adds no logic of its own.
 */
using System.Windows.Controls;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views;

public partial class SuppliersView : UserControl
{
    public SuppliersView() { InitializeComponent(); }
}
