using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Seldarix.Terminal.App.ViewModels;
using Seldarix.Terminal.Core.Cart;
using static Seldarix.Terminal.App.ViewModels.DiscountPickerViewModel;

namespace Seldarix.Terminal.App.Views;

public partial class DiscountPickerView : UserControl
{
    public DiscountPickerView()
    {
        InitializeComponent();
        // The view model can be swapped, so the step hook is attached each time DataContext
        // changes.
        DataContextChanged += (_, _) => HookStepFocus();
        // Belt-and-braces alongside the preview input filter: pasted text
        // bypasses per-keystroke filtering (no PreviewTextInput), so it is
        // cleaned here.
        DataObject.AddPastingHandler(IdInput, OnIdPaste);
    }

    private DiscountPickerViewModel? Vm => DataContext as DiscountPickerViewModel;

    /// <summary>
    /// Moves keyboard focus to the active pane's entry field on every step
    /// switch — the kiosk stays keyboard-first, so nothing should require a
    /// mouse click to start typing.
    /// </summary>
    private void HookStepFocus()
    {
        if (Vm is null) return;
        // The handler is a lambda and is never removed, so a previously hooked view model keeps
        // calling FocusStep on this view.
        Vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(Vm.Step)) return;
            FocusStep();
        };
    }

    private void FocusStep()
    {
        if (Vm is null) return;
        if (Vm.IsIdStep)
        {
            // Deferred because the pane for the new step may still be hidden when Step changes;
            // focusing a collapsed control fails.
            Dispatcher.BeginInvoke(() => IdInput.Focus());
            return;
        }
        if (Vm.IsApprovalStep)
        {
            Dispatcher.BeginInvoke(() => PinInput.Focus());
            return;
        }
        // Type step.
        Dispatcher.BeginInvoke(FocusFirstType);
    }

    /// <summary>
    /// Covers the initial step, for which no Step change is raised.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) => FocusStep();

    private void FocusFirstType()
    {
        if (Vm is null) return;

        // First selectable type.
        var selectable = -1;
        for (var i = 0; i < Vm.DiscountTypes.Count; i++)
            if (Vm.DiscountTypes[i].IsSelectable) { selectable = i; break; }
        // With no selectable type, selection and focus are left unchanged.
        if (selectable < 0) return;

        TypeList.SelectedIndex = selectable;
        TypeList.ScrollIntoView(TypeList.SelectedItem);
        TypeList.UpdateLayout();
        if (TypeList.ItemContainerGenerator.ContainerFromIndex(selectable)
            is ListBoxItem item)
            item.Focus();
        else
            TypeList.Focus();
    }

    /// <summary>
    /// Enter on the selected type chooses it.
    /// </summary>
    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (TypeList.SelectedItem is not DiscountRow row) return;
        // Marked handled before executing so Enter does not also trigger a default button.
        e.Handled = true;
        Vm?.SelectTypeCommand.Execute(row);
    }

    /// <summary>A click on a type tile chooses it.</summary>
    private void OnTypeClick(object sender, MouseButtonEventArgs e)
    {
        // The tile's DataContext is the row, so the click needs no prior selection.
        if (sender is ListBoxItem { DataContext: DiscountRow row })
            Vm?.SelectTypeCommand.Execute(row);
    }

    /// <summary>
    /// Manual binding source for the masked PIN box, whose Password can't be
    /// bound.
    /// </summary>
    private void OnPinChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is not null) Vm.ManagerPin = ((PasswordBox)sender).Password;
    }

    // ---- ID field input hygiene --------------------------------------------
    // Two layers: (1) filter typed text as it arrives; (2) a data-pasting
    // handler that strips invalid characters from pasted text.

    private void OnIdInput(object sender, TextCompositionEventArgs e)
    {
        // Rejects the whole composition if any character is disallowed; e.g. "1a" is dropped
        // entirely, not trimmed to "1".
        if (!e.Text.All(DiscountIdRules.IsAllowed)) e.Handled = true;
    }

    private void OnIdPaste(object sender, DataObjectPastingEventArgs e)
    {
        string? text = e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText)
            ? e.SourceDataObject.GetData(DataFormats.UnicodeText) as string
            : null;
        if (text is null)
        {
            // Non-text data (an image, say) is refused outright.
            e.CancelCommand();
            return;
        }

        string cleaned = DiscountIdRules.Sanitize(text);
        // Already-valid text falls through to the TextBox's normal paste.
        if (cleaned == text)
            return;

        // Splice cleaned text manually instead of dataObject.SetText():
        // committing a new DataObject while the paste is in flight derails
        // TextBox's own handling and leaves the caret and visuals out of
        // sync with the model.
        e.CancelCommand();
        if (cleaned.Length > 0)
        {
            // Replaces the current selection, or inserts at the caret, as a normal paste would.
            IdInput.SelectedText = cleaned;
        }

        // Puts the caret after the spliced text; if everything was stripped it goes to the
        // selection end and the selection stays.
        IdInput.CaretIndex = IdInput.SelectionStart + IdInput.SelectionLength;
    }

    private void OnIdKeyDown(object sender, KeyEventArgs e)
    {
        // Enter only advances when the command allows it, otherwise the key is left unhandled.
        if (e.Key == Key.Enter && Vm?.IdNextCommand.CanExecute(null) == true)
        {
            Vm.IdNextCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnPinKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Vm?.ApprovalApplyCommand.CanExecute(null) == true)
        {
            Vm.ApprovalApplyCommand.Execute(null);
            e.Handled = true;
        }
    }
}
