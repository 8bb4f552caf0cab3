using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views
{
    /// <summary>
    /// Add-item dialog: quantity, a batch pick and a per-line discount, chosen from presets
    /// or entered as a custom value (see <see cref="AdvancedAddViewModel"/>).
    /// </summary>
    public partial class AdvancedAddView : UserControl
    {
        public AdvancedAddView()
        {
            // Must run before the Loaded handler is attached so QtyInput exists when focus is
            // deferred.
            InitializeComponent();

            // Focus the quantity box once the dialog is shown, so scanning /
            // typing goes straight into the qty row.
            Loaded += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                QtyInput.Focus();
                QtyInput.SelectAll();
            });
        }

        /// <summary>
        /// Null when the DataContext is not an AdvancedAddViewModel, so every use goes through
        /// "?.".
        /// </summary>
        private AdvancedAddViewModel? Vm => DataContext as AdvancedAddViewModel;

        // Picking an entry closes its drop-down.
        private void OnBatchPicked(object sender, SelectionChangedEventArgs e) =>
            BatchToggle.IsChecked = false;

        private void OnDiscountPicked(object sender, SelectionChangedEventArgs e) =>
            DiscountToggle.IsChecked = false;

        // Click on the "Add custom discount" row switches to the editor and focuses its
        // value box once the switch has been laid out.
        private void OnAddCustomDiscount(object sender, RoutedEventArgs e)
        {
            Vm?.EnterCustomDiscount();
            DiscountToggle.IsChecked = false;

            // Input priority lets the editor template swap in before DiscountValueInput is
            // focused.
            Dispatcher.BeginInvoke(() =>
            {
                DiscountValueInput.Focus();
                DiscountValueInput.SelectAll();
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        private void OnReturnToPresets(object sender, RoutedEventArgs e) => Vm?.ReturnToPresets();

        /// <summary>Left / Right arrows walk the fields once the caret is at the text's edge;
        /// Enter runs <c>Add</c> like any dialog's Enter.</summary>
        private void OnDialogKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Left || e.Key == Key.Right)
            {
                // Unhandled arrows fall through to the text box so the caret still moves inside
                // the text.
                if (TryStepField(e.Key == Key.Right))
                    e.Handled = true;
                return;
            }

            if (e.Key != Key.Enter)
                return;

            // Enter in an open combo closes the selection, it doesn't add.
            var openCombo = FocusedComboBox();
            if (openCombo != null && openCombo.IsDropDownOpen)
                return;

            // A date that does not parse blocks Add, so a half-typed date is never dropped
            // silently.
            if (!CommitFocusedDatePicker())
                return;

            if (Vm?.AddCommand.CanExecute(null) != true)
                return;

            // Vm is known non-null here because CanExecute returned true through it.
            Vm.AddCommand.Execute(null);
            e.Handled = true;
        }

        /// <summary>Move the keyboard focus one field; nothing moves while a combo box is open,
        /// and mid-text caret moves are left alone. <c>false</c> when focus didn't move.</summary>
        private static bool TryStepField(bool forward)
        {
            if (Keyboard.FocusedElement is not FrameworkElement el) return false;
            // An open drop-down keeps the arrows for its own item navigation.
            if (FocusedComboBox() is { IsDropDownOpen: true }) return false;

            if (el is TextBox tb && !CaretIsDoneWith(tb, forward))
                return false; // caret is navigating within the text

            return el.MoveFocus(new TraversalRequest(
                forward ? FocusNavigationDirection.Next : FocusNavigationDirection.Previous));
        }

        /// <summary>The caret already sits at the edge the arrow is heading for (or the whole
        /// text is selected, which reads the same way).</summary>
        private static bool CaretIsDoneWith(TextBox box, bool forward) =>
            box.SelectionLength == box.Text.Length
            || (box.SelectionLength == 0
                && (forward ? box.CaretIndex >= box.Text.Length : box.CaretIndex <= 0));

        /// <summary>Enter in the date field commits the typed date (parsed in the picker's
        /// culture), so the dialog's Enter-to-Add can run in the same keypress. <c>false</c>
        /// when the typed text isn't a date.</summary>
        private static bool CommitFocusedDatePicker()
        {
            if (Keyboard.FocusedElement is not TextBox box) return true;
            if (FindAncestor<DatePicker>(box) is not { } picker) return true;

            var text = box.Text.Trim();
            if (text.Length == 0)
            {
                picker.SelectedDate = null;
                return true;
            }

            // Parsing uses the picker's language, not the thread culture, so "03/04" reads the way
            // the picker shows it.
            var culture = picker.Language.GetSpecificCulture();
            if (!DateTime.TryParse(text, culture, DateTimeStyles.None, out var date))
                return false;

            // Only the date part is kept; a typed time is discarded.
            picker.SelectedDate = date.Date;
            return true;
        }

        private static T? FindAncestor<T>(DependencyObject node) where T : DependencyObject
        {
            while (node != null)
            {
                if (node is T hit) return hit;
                // Non-Visual nodes such as text elements end the walk rather than being looked up
                // in the visual tree.
                node = node is Visual ? VisualTreeHelper.GetParent(node) : null;
            }
            return null;
        }

        private static ComboBox? FocusedComboBox()
        {
            // Walks up from the focused element, so focus inside a combo's editable text box still
            // finds the combo.
            for (DependencyObject? node = Keyboard.FocusedElement as DependencyObject;
                 node != null;
                 node = node is Visual ? VisualTreeHelper.GetParent(node) : null)
                if (node is ComboBox cb) return cb;
            return null;
        }
    }
}
