using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// One sheet of a multi-page customs form.
/// A PROGRAMMATIC view model, not an api-adapter row: the page index never comes off the
/// wire, so it doesn't belong among the adapters.
/// </summary>
public class PageChoice : ViewModelBase
{
    private readonly Action _onChanged;
    /// <summary>
    /// A new sheet starts ticked, which is why every sheet is pre-selected when the picker opens.
    /// </summary>
    private bool _selected = true;

    public PageChoice(int index, int number, Action onChanged)
    {
        Index = index;
        Number = number;
        _onChanged = onChanged;
    }

    public int Index { get; }
    public int Number { get; }
    public string Label => $"Sheet {Number}";

    public bool Selected
    {
        get => _selected;
        // Only a real change notifies the parent, so writing the same value again does not raise
        // AnySelected.
        set { if (SetProperty(ref _selected, value)) _onChanged(); }
    }
}

/// <summary>
/// Backs <c>FormPagePickerView.xaml</c> — the picker that opens when an invoice spans
/// several customs-form sheets. All sheets default TICKED: the common case is that the
/// buyer wants the whole form — the picker only filters what gets sent to the driver.
///
/// The two completion callbacks leave closing to the host WINDOW, never the VM.
/// </summary>
public class FormPagePickerViewModel : ViewModelBase
{
    /// <summary>
    /// A pageCount of zero or less adds no sheets, so AnySelected stays false and Print is never
    /// enabled.
    /// </summary>
    public FormPagePickerViewModel(string invoiceNo, int pageCount)
    {
        InvoiceNo = string.IsNullOrWhiteSpace(invoiceNo) ? "" : invoiceNo;
        for (var i = 0; i < pageCount; i++)
            Pages.Add(new PageChoice(i, i + 1, OnSelectionChanged));

        // The can-execute predicate re-reads AnySelected. Whether the button refreshes when a tick
        // changes depends on how RelayCommand requeries.
        PrintCommand = new RelayCommand(_ => Confirm(), _ => AnySelected);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(), null);
    }

    public ObservableCollection<PageChoice> Pages { get; } = new();
    public string InvoiceNo { get; }
    public string Headline => InvoiceNo.Length > 0
        ? $"Invoice {InvoiceNo} spans {Pages.Count} sheets. Tick the sheets to print, Enter to print, Esc to cancel."
        : $"This invoice spans {Pages.Count} sheets. Tick the sheets to print, Enter to print, Esc to cancel.";

    public bool AnySelected => Pages.Any(p => p.Selected);

    /// <summary>Fires on any checkbox flip — PRINT's enabled state follows the ticks.</summary>
    private void OnSelectionChanged() => OnPropertyChanged(nameof(AnySelected));

    private void Confirm()
    {
        // The indexes come out in Pages order, which is zero-based and ascending because the
        // constructor adds them in sequence.
        var chosen = Pages.Where(p => p.Selected).Select(p => p.Index).ToList();
        // AnySelected keeps PRINT disabled until a tick exists, so an empty `chosen` here
        // means an injected confirm — ignore it rather than print every page.
        if (chosen.Count > 0)
            Confirmed?.Invoke(chosen);
    }

    /// <summary>Fires with the chosen zero-based page indexes (ascending).</summary>
    public Action<IReadOnlyList<int>>? Confirmed;
    public Action? Cancelled;

    public RelayCommand PrintCommand { get; }
    public RelayCommand CancelCommand { get; }
}
