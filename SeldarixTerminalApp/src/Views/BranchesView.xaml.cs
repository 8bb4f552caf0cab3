/*
 * Code-behind that only loads the markup-defined layout for the branch list.
 */
using System.Windows.Controls;

namespace Seldarix.Terminal.App.Views
{
    public partial class BranchesView : UserControl
    {
        public BranchesView()
        {
            InitializeComponent();
        }
    }
}
