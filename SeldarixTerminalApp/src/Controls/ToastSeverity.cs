/*
 * Severity levels a toast can take: error, success, warning or info.
 */
namespace Seldarix.Terminal.App.Controls;

public enum ToastSeverity { Error, Success, Warning, Info }
