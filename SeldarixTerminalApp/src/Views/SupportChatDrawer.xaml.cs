using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views;

public partial class SupportChatDrawer : UserControl
{
    public SupportChatDrawer()
    {
        InitializeComponent();

        // Unhooks the old view model before hooking the new one, so a replaced DataContext never
        // keeps scrolling this drawer or holding it through its event.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is SupportChatViewModel oldVm)
                oldVm.MessagesAppended -= ScrollToEnd;
            if (e.NewValue is SupportChatViewModel newVm)
                newVm.MessagesAppended += ScrollToEnd;
        };

        // Scroll to the newest message every time the drawer is opened.
        IsVisibleChanged += (_, _) =>
        {
            // Runs on hide as well as show; only the transition to visible scrolls and focuses.
            if (!IsVisible) return;
            ScrollToEnd();
            // Deferred to Input priority so focus is set after the drawer has become visible and
            // can accept it.
            Dispatcher.InvokeAsync(() => Composer.Focus(), DispatcherPriority.Input);
        };
    }

    private SupportChatViewModel? Vm => DataContext as SupportChatViewModel;

    private void ScrollToEnd()
    {
        // Defer one layout pass so a freshly appended bubble is measured first —
        // ScrollToEnd otherwise lands on the pre-append extent.
        Dispatcher.InvokeAsync(
            () => Scroller.ScrollToEnd(),
            DispatcherPriority.Background);
    }

    // Drawer keys, handled at a level above the composer so the messages are
    // covered too:
    //   Esc          → close the drawer
    //   Enter        → send the message (composer only)
    //   Ctrl-V       → paste an image from the clipboard as a screenshot
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Every drawer key is ignored unless the bound view model reports the drawer open, so
        // keystrokes reaching a closed drawer pass through unhandled.
        if (Vm is not { IsOpen: true } vm) return;

        if (e.Key == Key.Escape)
        {
            vm.Close();
            // Marked handled so Escape does not also reach outer handlers.
            e.Handled = true;
        }
        else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Prefer screenshot-tool / browser image data, then a copied file.
            if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
            {
                vm.PasteImage(image);
                e.Handled = true;
            }
            else if (Clipboard.ContainsFileDropList() &&
                     Clipboard.GetFileDropList() is { Count: > 0 } files)
            {
                // Only the first copied file is attached. Ctrl-V is consumed only when AttachFile
                // accepts it, so a rejected file lets the composer's normal text paste run.
                e.Handled = vm.AttachFile(files[0]!);
            }
        }
        else if (e.Key == Key.Enter
                 && Keyboard.Modifiers == ModifierKeys.None
                 && e.OriginalSource == Composer)
        {
            // Enter-to-send shortcut. Kept narrow on purpose: a bare Enter while
            // composing (no modifiers) and only when it was typed into the
            // composer itself — so it never fires from the drawer's own buttons
            // (which marks e.OriginalSource as the button, not the composer),
            // and modifier-Enter (Shift+Enter etc.) is left untouched.
            if (vm.SendCommand.CanExecute(null)) vm.SendCommand.Execute(null);
            // Handled even when Send cannot execute, so a bare Enter never inserts a newline into
            // the composer.
            e.Handled = true;
        }
    }

    // Whole-drawer file drag-and-drop. Only file drops are accepted.
    private static string[]? DroppedFiles(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop)
            ? e.Data.GetData(DataFormats.FileDrop) as string[]
            : null;

    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        var files = DroppedFiles(e);
        // Copy is the only effect offered; anything other than a non-empty file list shows the
        // no-drop cursor.
        e.Effects = files is { Length: > 0 }
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnPreviewDrop(object sender, DragEventArgs e)
    {
        var files = DroppedFiles(e);
        if (files is { Length: > 0 })
        {
            // Only the first dropped file is attached; the rest of a multi-file drop is ignored.
            Vm?.AttachFile(files[0]);
        }
        // Always handled so no child control receives the drop.
        e.Handled = true;
    }
}
