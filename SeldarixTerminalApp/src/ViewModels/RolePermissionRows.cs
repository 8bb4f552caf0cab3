using System.Windows.Input;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Roles;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// One module inside an area: its access-level row (with its own level
/// picker) and the list of action toggles beneath it.
///
/// The level itself isn't stored — it is recomputed from the selection after
/// every change.
/// </summary>
public sealed class ModuleRowViewModel : ViewModelBase
{
    private readonly RolePermissionsViewModel _owner;
    private string _level = "none";

    /// <summary>The model module this row presents.</summary>
    public PermModule Module { get; }
    /// <summary>The module's display name.</summary>
    public string Name => Module.Name;
    public IReadOnlyList<LevelOptionViewModel> Levels { get; }
    public IReadOnlyList<ActionToggleViewModel> Actions { get; }
    public ICommand ToggleOpenCommand { get; }

    public ModuleRowViewModel(RolePermissionsViewModel owner, PermModule module)
    {
        _owner = owner;
        Module = module;
        Levels = RolePermissionModel.Levels
            .Select(l => new LevelOptionViewModel(this, l.Id, l.Label))
            .ToList();
        Actions = module.Actions
            .Select(a => new ActionToggleViewModel(owner, a))
            .ToList();
        ToggleOpenCommand = new RelayCommand(_ => _owner.ToggleOpen(Module.Key));
    }

    public bool  Editable      => _owner.IsEditable;
    public string Level        => _level;
    public bool  IsCustom      => _level == "custom";
    public string Summary      => RolePermissionModel.SummaryOf(Module, _owner.Selection);
    public bool  IsOpen        => _owner.IsOpen(Module.Key);

    /// <summary>
    /// True when any of this module's actions differs from the saved baseline.
    /// </summary>
    public bool IsChanged => Module.Actions.Any(a =>
        _owner.IsSelected(a.Id) != _owner.WasSelected(a.Id));

    /// <summary>
    /// Tier 2 marks an action as risky; the row is flagged once any such action is switched on.
    /// </summary>
    public bool HasRisky => Module.Actions.Any(a => a.Tier == 2 && _owner.IsSelected(a.Id));

    /// <summary>Selects an access level — the picker's pills write through
    /// here — by applying it to this module through the owner, then re-reads
    /// the row.</summary>
    public void SetLevel(string level)
    {
        // Picking the pill already lit is a no-op, so nothing is reapplied and no change
        // notifications fire.
        if (level == _level) return;
        _owner.ApplyLevel(new[] { Module }, level);
        Refresh();
    }

    /// <summary>
    /// Recompute the displayed level and re-read every pill after any change.
    /// </summary>
    public void Refresh()
    {
        // The level is derived from the owner's selection each time rather than stored, so it
        // always matches the toggles even after an area-wide change or a single action flip.
        _level = RolePermissionModel.LevelOf(Module, _owner.Selection);
        OnPropertyChanged(nameof(Level));
        OnPropertyChanged(nameof(IsCustom));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(IsChanged));
        OnPropertyChanged(nameof(HasRisky));
        // Every pill re-reads IsSelected, because changing the level lights one pill and darkens
        // the one that was lit before.
        foreach (var l in Levels) l.Refresh();
        foreach (var a in Actions) a.Refresh();
    }

    public void RaiseOpen() => OnPropertyChanged(nameof(IsOpen));

    /// <summary>
    /// Editability changes the pills' IsEnabled and each toggle's IsEditable, so all of them are
    /// told, not only the row.
    /// </summary>
    public void RaiseEditable()
    {
        OnPropertyChanged(nameof(Editable));
        foreach (var l in Levels) l.Refresh();
        foreach (var a in Actions) a.RaiseEditable();
    }
}

/// <summary>
/// One access-level choice pill. IsSelected drives its lit state; a level
/// the module doesn't offer is disabled.
/// </summary>
public sealed class LevelOptionViewModel : ViewModelBase
{
    private readonly ModuleRowViewModel _row;
    public string Id { get; }
    public string Label { get; }
    public ICommand Command { get; }

    public LevelOptionViewModel(ModuleRowViewModel row, string id, string label)
    {
        _row = row;
        Id = id;
        Label = label;
        Command = new RelayCommand(_ => _row.SetLevel(Id));
    }

    public bool IsSelected => _row.Level == Id;
    /// <summary>
    /// A pill is enabled only while the role is editable and the module offers that level; the
    /// tooltip explains only the second case.
    /// </summary>
    public bool IsEnabled => _row.Editable && RolePermissionModel.LevelAvailable(_row.Module, Id);
    public string ToolTipText => RolePermissionModel.LevelAvailable(_row.Module, Id)
        ? ""
        : "Not available for " + _row.Name;

    public void Refresh()
    {
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(IsEnabled));
    }
}

/// <summary>One action checkbox in a module's action list.</summary>
public sealed class ActionToggleViewModel : ViewModelBase
{
    private readonly RolePermissionsViewModel _owner;
    private readonly PermAction _action;

    public ActionToggleViewModel(RolePermissionsViewModel owner, PermAction action)
    {
        _owner = owner;
        _action = action;
    }

    public string Label => _action.Label;
    public bool   IsRisky => RolePermissionModel.IsRisky(_action.Action);
    public bool   IsEditable => _owner.IsEditable;

    public bool IsOn
    {
        get => _owner.IsSelected(_action.Id);
        // Writes go straight to the owner's selection; refreshing this row is left to the owner.
        set => _owner.SetAction(_action.Id, value);
    }

    public void Refresh() => OnPropertyChanged(nameof(IsOn));
    public void RaiseEditable() => OnPropertyChanged(nameof(IsEditable));
}

/// <summary>
/// The progress bar for one area, counting granted actions across all of its modules.
/// </summary>
public sealed class AreaBarViewModel : ViewModelBase
{
    private readonly PermArea _area;
    private int _granted;

    public AreaBarViewModel(PermArea area) => _area = area;

    public string Label => _area.Label;
    public string CountText => $"{_granted} of {Total}";
    /// <summary>
    /// Total counts actions, not modules. For example, modules with 3 and 5 actions give "x of 8".
    /// </summary>
    public int    Total => _area.Modules.Sum(m => m.Actions.Count);
    /// <summary>
    /// An area with no actions shows an empty bar instead of dividing by zero.
    /// </summary>
    public double Fraction => Total == 0 ? 0 : (double)_granted / Total;

    public void Refresh(ISet<string> sel)
    {
        // Only the granted count is cached here; Total is recomputed from the area on every read.
        _granted = RolePermissionModel.CountIn(_area.Modules, sel).Item1;
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(Fraction));
    }
}

public sealed class AreaGroupViewModel : ViewModelBase
{
    private readonly RolePermissionsViewModel _owner;
    private readonly PermArea _area;

    public AreaGroupViewModel(RolePermissionsViewModel owner, PermArea area, IReadOnlyList<ModuleRowViewModel> modules)
    {
        _owner = owner;
        _area = area;
        Modules = modules;
        SetAllCommand = new RelayCommand(p =>
        {
            // The command parameter carries the level id, and anything that isn't a string is
            // ignored. The change is applied to every module in the area in one call.
            if (p is string level) _owner.ApplyLevel(_area.Modules, level);
        }, _ => _owner.IsEditable);
    }

    public string Label => _area.Label;
    public bool IsEditable => _owner.IsEditable;
    public IReadOnlyList<ModuleRowViewModel> Modules { get; }
    public string CountText
    {
        get
        {
            var (g, t) = RolePermissionModel.CountIn(_area.Modules, _owner.Selection);
            return $"{g} of {t}";
        }
    }

    public ICommand SetAllCommand { get; }

    public void Refresh() => OnPropertyChanged(nameof(CountText));
}
