/*
 * Keyboard and mouse handling for a customer search picker. The search box takes focus once
 * loaded, and Enter in it picks the first result through the view model. Down moves focus into the
 * results list. In the list, Enter or a double-click passes the selected customer to the view
 * model's pick command.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Seldarix.Terminal.App.ViewModels;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.Views;

public partial class CustomerPickerView : UserControl
{
    public CustomerPickerView()
    {
        InitializeComponent();
        // BeginInvoke queues the focus call on the dispatcher, so it runs after the Loaded handler
        // returns rather than inside it.
        Loaded += (_, _) => Dispatcher.BeginInvoke(() => SearchInput.Focus());
    }

    /// <summary>
    /// This is null unless the DataContext is a CustomerPickerViewModel, so each ?. call below then
    /// does nothing.
    /// </summary>
    private CustomerPickerViewModel? Vm => DataContext as CustomerPickerViewModel;

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                Vm?.PickFirstResult();
                e.Handled = true;
                break;
            case Key.Down:
                FocusResults();
                e.Handled = true;
                break;
        }
    }

    private void OnResultsKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter when ResultsList.SelectedItem is Customer cust:
                Vm?.PickCommand.Execute(cust);
                e.Handled = true;
                break;
            case Key.Up when ResultsList.SelectedIndex <= 0:
                // At the top row, Up goes back to the search field.
                SearchInput.Focus();
                SearchInput.SelectAll();
                e.Handled = true;
                break;
        }
    }

    private void OnResultDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (((ListBox)sender).SelectedItem is Customer cust)
            Vm?.PickCommand.Execute(cust);
    }

    private void FocusResults()
    {
        if (ResultsList.Items.Count == 0) return;
        // With nothing selected yet, Down lands on the first row.
        if (ResultsList.SelectedIndex < 0)
            ResultsList.SelectedIndex = 0;

        ResultsList.ScrollIntoView(ResultsList.SelectedItem);
        // UpdateLayout brings the scrolled-to row's container into being before ContainerFromIndex
        // is asked for it. If no container comes back, the list itself takes focus.
        ResultsList.UpdateLayout();
        if (ResultsList.ItemContainerGenerator.ContainerFromIndex(ResultsList.SelectedIndex)
            is ListBoxItem item)
            item.Focus();
        else
            ResultsList.Focus();
    }
}
