using System.Windows;
using System.Windows.Controls;

namespace Seldarix.Terminal.App.Controls;

/// <summary>
/// Dismissible alert strip. Bind <see cref="Message"/>; clearing it (empty string) hides the bar.
/// The Dismiss button clears the message, which flows back to the binding source.
/// </summary>
public partial class Toast : UserControl
{
    /// <summary>
    /// Two-way by default, so clearing the message from inside the control writes the empty string
    /// back to the view model.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register("Message", typeof(string), typeof(Toast),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Defaults to Error, so a toast with no severity set is shown as an error.
    /// </summary>
    public static readonly DependencyProperty SeverityProperty =
        DependencyProperty.Register("Severity", typeof(ToastSeverity), typeof(Toast),
            new PropertyMetadata(ToastSeverity.Error));

    public Toast()
    {
        InitializeComponent();
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public ToastSeverity Severity
    {
        get => (ToastSeverity)GetValue(SeverityProperty);
        set => SetValue(SeverityProperty, value);
    }

    /// <summary>
    /// An empty string rather than null, matching the value that hides the bar.
    /// </summary>
    private void Dismiss_Click(object sender, RoutedEventArgs e) => Message = "";
}
