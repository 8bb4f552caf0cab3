/*
 * Builds a borderless, topmost, non-activating WPF window in code to show a notice with a title
 * and a body. Theme resource references style it, so it follows the current theme. A static field
 * holds the notice now showing. Show closes that notice before creating a new one. Each window's
 * Closed handler clears the field only if the field still points at that window, so closing an
 * older notice can't drop a newer one. A DispatcherTimer closes the notice after ShowFor. A click
 * closes it, restores and activates the main window, then runs the caller's action.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Seldarix.Terminal.App.Theming;

namespace Seldarix.Terminal.App.Services;

/// <summary>
/// A small notice in the bottom-right corner of the desktop, above the tray. Clicking it brings
/// the main window forward and runs the given action; it closes itself after a few seconds.
/// </summary>
public static class DesktopNotifier
{
    private static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(6);
    private const double Width = 340;
    private const double Margin = 12;

    private static Window? _current;

    public static void Show(string title, string body, Action onClick)
    {
        // One notice at a time: a newer one replaces the one still showing.
        _current?.Close();

        var titleText = new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // SetResourceReference keeps a dynamic link to the resource, so a theme switch recolours a
        // notice that is already open.
        titleText.SetResourceReference(TextBlock.ForegroundProperty, ThemeManager.TextKey);

        var bodyText = new TextBlock
        {
            Text = body,
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 54
        };
        bodyText.SetResourceReference(TextBlock.ForegroundProperty, ThemeManager.Text2Key);

        var panel = new StackPanel();
        panel.Children.Add(titleText);
        panel.Children.Add(bodyText);

        var frame = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 12, 14, 12),
            Child = panel
        };
        frame.SetResourceReference(Border.BackgroundProperty, ThemeManager.CardKey);
        frame.SetResourceReference(Border.BorderBrushProperty, ThemeManager.BorderKey);

        var window = new Window
        {
            Width = Width,
            SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Cursor = Cursors.Hand,
            Content = frame
        };

        // The Closed handler stops this timer, so a notice closed early by a click or by a newer
        // notice gets no later Close from the tick.
        var timer = new DispatcherTimer { Interval = ShowFor };
        timer.Tick += (_, _) => window.Close();

        window.MouseLeftButtonUp += (_, _) =>
        {
            window.Close();
            var main = Application.Current?.MainWindow;
            if (main != null)
            {
                if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
                main.Activate();
            }
            onClick();
        };
        // The height is known only after layout, so the corner position is set once loaded.
        window.Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            window.Left = area.Right - window.ActualWidth - Margin;
            window.Top = area.Bottom - window.ActualHeight - Margin;
        };
        window.Closed += (_, _) =>
        {
            timer.Stop();
            if (ReferenceEquals(_current, window)) _current = null;
        };

        _current = window;
        // Before layout the height is unknown, so the window starts at the right edge just below
        // the work area, and the Loaded handler lifts it into place. Example: a work area 1080
        // high and a notice 90 high end with Top = 1080 − 90 − 12 = 978.
        window.Left = SystemParameters.WorkArea.Right - Width - Margin;
        window.Top = SystemParameters.WorkArea.Bottom;
        window.Show();
        timer.Start();
    }
}
