/*
 * Once loaded, the view queues focus to its search box at Input priority, which runs after the
 * dispatcher's pending layout and render work.
 */
using System.Windows.Controls;
using System.Windows.Threading;

namespace Seldarix.Terminal.App.Views;

public partial class DistributionView : UserControl
{
    public DistributionView()
    {
        InitializeComponent();
        Loaded += (_, _) => Dispatcher.BeginInvoke(
            DispatcherPriority.Input, new Action(() => SearchInput.Focus()));
    }
}
