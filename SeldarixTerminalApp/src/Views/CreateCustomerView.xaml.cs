using System.Windows.Controls;

namespace Seldarix.Terminal.App.Views
{
    /// <summary>
    /// Create-customer form; the first-name box takes the keyboard when it is shown.
    /// </summary>
    public partial class CreateCustomerView : UserControl
    {
        public CreateCustomerView()
        {
            InitializeComponent();

            // Deferred so focus lands after the form has been laid out and shown.
            Loaded += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                FirstNameInput.Focus();
                FirstNameInput.SelectAll();
            });
        }
    }
}
