/*
 * Main application window; its code only loads the XAML layout.
 */
using System.Windows;

namespace Seldarix.Terminal.App;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
