namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Matches the POS and order receipt printer profiles in the settings.
/// </summary>
public enum SalesChannel { Pos, Order }

/// <summary>Implemented by view models that own a modal dialog overlay.</summary>
public interface IDialogHost
{
    /// <summary>The dialog's content ViewModel while one is open; null when closed.</summary>
    object? ActiveDialog { get; }
}
