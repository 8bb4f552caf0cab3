/*
 * Builds the post-sale printer dialog: each supplied profile becomes a PrinterChoice, marked
 * default when its Id matches the preselected profile. The starting selection is the default row,
 * or else the first row. Print (enabled only when a row is selected) and Choose raise Confirmed
 * with the selected profile, while Skip and Form only raise their callbacks and leave closing the
 * dialog to the host.
 */
using System.Collections.ObjectModel;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>One row in the post-sale printer picker.</summary>
public class PrinterChoice
{
    public PrinterChoice(PrinterProfile profile, bool isDefault)
    {
        Profile = profile;
        IsDefault = isDefault;
    }

    public PrinterProfile Profile { get; }
    public bool IsDefault { get; }

    public string Label => Profile.Label;
    /// <summary>
    /// For example, this reads as printer name · paper width · "Standard" for driver mode, or
    /// "ESC/POS" for any other mode.
    /// </summary>
    public string Summary => $"{Profile.WindowsPrinter} · {Profile.PaperWidth} · "
        + (Profile.Mode == PrintMode.Driver ? "Standard" : "ESC/POS");
}

/// <summary>Post-sale dialog: choose a printer or skip the receipt.</summary>
public class PrinterPickerViewModel : ViewModelBase
{
    public PrinterPickerViewModel(string transactionNo, IEnumerable<PrinterProfile> printers,
        PrinterProfile? preselect, bool showHeaderChoice = false, bool showFormOption = false)
    {
        // A null or blank number becomes "", which makes Headline use the generic wording.
        TransactionNo = string.IsNullOrWhiteSpace(transactionNo) ? "" : transactionNo;
        ShowHeaderChoice = showHeaderChoice;
        ShowFormOption = showFormOption;
        foreach (var p in printers)
            Printers.Add(new PrinterChoice(p, p.Id == preselect?.Id));

        // The field is set directly because nothing is bound yet; with no printers it stays null,
        // which keeps Print disabled.
        _selected = Printers.FirstOrDefault(c => c.IsDefault) ?? Printers.FirstOrDefault();

        PrintCommand = new RelayCommand(_ => Confirm(), _ => Selected != null);
        SkipCommand = new RelayCommand(_ => Skipped?.Invoke());
        FormCommand = new RelayCommand(_ => FormRequested?.Invoke());
    }

    public ObservableCollection<PrinterChoice> Printers { get; } = new();
    public string TransactionNo { get; }
    /// <summary>Shows the "include store name &amp; receipt notice" choice.</summary>
    public bool ShowHeaderChoice { get; }
    /// <summary>Shows the form print option.</summary>
    public bool ShowFormOption { get; }

    private bool _includeHeader = true;
    /// <summary>Default ON. OFF prints the receipt with no store name and no 'not an official receipt'
    /// line.</summary>
    public bool IncludeHeader { get => _includeHeader; set => SetProperty(ref _includeHeader, value); }
    /// <summary>Lets views explain the toggle below its checkbox.</summary>
    public string HeaderChoiceNote { get; set; } = "Off prints with no store name and no " +
        "“not an official receipt” notice.";

    public string Headline => TransactionNo.Length > 0
        ? $"Sale {TransactionNo} is complete. ↑↓ to choose, Enter to print, Esc to finish without a receipt."
        : "Sale complete. ↑↓ to choose, Enter to print, Esc to finish without a receipt.";

    private PrinterChoice? _selected;
    public PrinterChoice? Selected { get => _selected; set => SetProperty(ref _selected, value); }

    /// <summary>
    /// IndexOf returns -1 when nothing is selected, and Math.Max turns that into 0, so an empty
    /// list gives 0.
    /// </summary>
    public int DefaultIndex => Math.Max(0, Printers.IndexOf(Selected!));

    public RelayCommand PrintCommand { get; }
    public RelayCommand SkipCommand { get; }
    public RelayCommand FormCommand { get; }

    public Action<PrinterProfile>? Confirmed;
    public Action? Skipped;
    public Action? FormRequested;

    /// <summary>
    /// Selects the given row and confirms it in one step, as for a direct pick of a row.
    /// </summary>
    public void Choose(PrinterChoice choice)
    {
        Selected = choice;
        Confirm();
    }

    private void Confirm()
    {
        // Does nothing when no row is selected or no handler is attached.
        if (Selected is { } c) Confirmed?.Invoke(c.Profile);
    }
}
