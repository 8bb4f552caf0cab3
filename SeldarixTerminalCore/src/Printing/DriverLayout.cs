namespace Seldarix.Terminal.Core.Printing;

/// How the Driver-mode path composes the page.
public enum DriverLayout
{
    /// Compact layout for a receipt roll.
    Compact,
    /// Full-page document.
    FullPage
}
