using System.Windows.Controls;

namespace Seldarix.Terminal.App.Controls;

/// <summary>
/// Reusable transaction detail view.
/// </summary>
public partial class TransactionDetailDrawer : UserControl
{
    /// <summary>
    /// No code-behind logic; everything comes from the XAML.
    /// </summary>
    public TransactionDetailDrawer()
    {
        InitializeComponent();
    }
}
