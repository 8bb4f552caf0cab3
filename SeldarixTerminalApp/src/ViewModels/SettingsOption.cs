namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// A Value/Label pair backing one option in a settings ComboBox.
/// </summary>
public sealed record SettingsOption(string Value, string Label);
