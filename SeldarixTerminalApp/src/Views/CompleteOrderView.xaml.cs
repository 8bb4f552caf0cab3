using System.Windows.Controls;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views
{
    /// <summary>
    /// Payment and wrap-up step of placing an order. Moves the keyboard to the tendered
    /// amount when a payment is taken, otherwise to the shipping box.
    /// </summary>
    public partial class CompleteOrderView : UserControl
    {
        public CompleteOrderView()
        {
            InitializeComponent();

            // Take the keyboard as soon as the step arrives — the user doesn't have to find the
            // amount box before typing the cash tendered.
            Loaded += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                // HasPayment is read when Loaded fires; a DataContext set later does not move
                // focus again.
                if (DataContext is CompleteOrderViewModel vm && vm.HasPayment)
                {
                    AmountBox.Focus();
                    AmountBox.SelectAll();
                }
                else
                {
                    ShippingBox.Focus();
                    ShippingBox.SelectAll();
                }
            });

            // The view model can ask for the amount box to be focused again.
            DataContextChanged += (_, e) =>
            {
                // Detaching from the old view model stops a stale one from moving focus in this
                // view.
                if (e.OldValue is CompleteOrderViewModel old)
                    old.FocusAmountRequested -= FocusAmount;
                // Only the handler is attached here; nothing is focused until the view model
                // raises the request.
                if (e.NewValue is CompleteOrderViewModel next)
                    next.FocusAmountRequested += FocusAmount;
            };
        }

        /// <summary>Focus the tendered-amount box and select its text. Deferred at Input
        /// priority so it lands after the current input has been handled.</summary>
        private void FocusAmount() => Dispatcher.BeginInvoke(() =>
        {
            // Selecting the whole text lets the next typed amount replace the old one.
            AmountBox.Focus();
            AmountBox.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}
