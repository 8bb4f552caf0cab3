using System.Windows.Input;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// A single-choice filter menu. Each option's PickCommand selects it and runs the owner's
/// callback with the picked key; the filter counts as active while it is off its initial key.
/// </summary>
public class ReportFilterDropdown : ViewModelBase
{
    private readonly string _initialKey;
    private readonly Action<string> _onPicked;
    private string _selectedKey;

    public ReportFilterDropdown(string initialKey, IEnumerable<StatusFilterOption> options, Action<string> onPicked)
    {
        _initialKey = initialKey;
        _selectedKey = initialKey;
        _onPicked = onPicked;
        Options = options.ToList();
        foreach (var option in Options)
        {
            option.PickCommand = new RelayCommand(_ => Pick(option));
            option.IsSelected = option.Key == initialKey;
        }
    }

    public IReadOnlyList<StatusFilterOption> Options { get; }

    public string SelectedKey
    {
        get => _selectedKey;
        private set
        {
            if (SetProperty(ref _selectedKey, value)) OnPropertyChanged(nameof(IsActive));
        }
    }

    public bool IsActive => _selectedKey != _initialKey;

    // Every pick runs the callback, even of the option already selected.
    private void Pick(StatusFilterOption option)
    {
        foreach (var o in Options) o.IsSelected = ReferenceEquals(o, option);
        SelectedKey = option.Key;
        _onPicked(option.Key);
    }
}
