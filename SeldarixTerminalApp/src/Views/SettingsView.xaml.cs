/*
 * Handles file drops on the logo area: dragging shows a copy effect only for file drops, and
 * dropping hands the first file path to the branding view model's upload.
 */
using System.Windows;
using System.Windows.Controls;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() { InitializeComponent(); }

    private void LogoDrop_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void LogoDrop_Drop(object sender, DragEventArgs e)
    {
        // Reads the sender's DataContext, not the view's, so the drop target itself must carry the
        // branding view model.
        if ((sender as FrameworkElement)?.DataContext is not BrandingTabViewModel vm) return;
        // Any files after the first are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            vm.UploadAsync(files[0]);
    }
}
