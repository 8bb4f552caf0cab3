namespace Seldarix.Terminal.App.ViewModels;

public sealed partial class AdjustBatchCountRow
{
    /// <summary>A count was typed that parses as a number; only such rows are sent.</summary>
    public bool HasEntry => Counted.HasValue;
}
