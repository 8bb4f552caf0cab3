namespace Seldarix.Terminal.App.Services;

/// <summary>What one Print selected. <see cref="MatchedRegisteredForm"/> false means no registered paper fit and
/// print ran under the constructed custom size; <see cref="Describe"/> explains the choice to the user.</summary>
public record PaperSelection(bool MatchedRegisteredForm, string FormName, int WidthHundredthsIn, int HeightHundredthsIn)
{
    public string Describe()
    {
        // The custom-size branch names no paper, so the message speaks of the missing form instead
        // of FormName.
        if (!MatchedRegisteredForm)
        {
            return "No 250×309 mm paper form is registered on this printer, so a custom size was used. " +
                   "Some drivers ignore a custom size and scale the form to fit, landing every value one column/row off. " +
                   "Add a 250×309 mm form in the driver (or Print Server Properties → Forms) and select it for this printer.";
        }
        // Millimetres come back from hundredths of an inch by /100 then ×25.4, e.g. 984 → 249.9,
        // shown as 250 by the "0" format.
        return $"Using the printer's registered \"{FormName}\" form " +
               $"({WidthHundredthsIn / 100d * 25.4:0}×{HeightHundredthsIn / 100d * 25.4:0} mm) — no scaling.";
    }
}
