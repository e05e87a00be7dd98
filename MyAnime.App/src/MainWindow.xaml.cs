/*
 * Main library window: fits itself to small screens, handles Ctrl+K and Escape for the search box,
 * and opens About and Settings modally; when Settings leaves the library newly online, the
 * background refresh of stale entries starts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MyAnime.App.ViewModels;

namespace MyAnime.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        PreviewKeyDown += OnPreviewKeyDown;

        // Shrink the window to fit very small screens (smaller than the default min size).
        var work = SystemParameters.WorkArea;
        // Only an oversized window is changed; the minimums shrink too, since WPF lets MinWidth
        // and MinHeight override Width and Height.
        if (Width > work.Width || Height > work.Height)
        {
            Width = Math.Min(Width, work.Width);
            Height = Math.Min(Height, work.Height);
            MinWidth = Math.Min(MinWidth, work.Width);
            MinHeight = Math.Min(MinHeight, work.Height);
        }
    }

    // Ctrl+K jumps to the search box; Escape clears it while it has focus.
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && SearchBox.IsKeyboardFocused)
        {
            SearchBox.Clear();
            e.Handled = true;
        }
    }

    private void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow { Owner = this }.ShowDialog();

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings(firstRun: false);

    public void OpenSettings(bool firstRun)
    {
        var app = App.Current;
        var wasOnline = app.Library.IsOnlineAvailable;
        new SettingsWindow(app.Library, firstRun) { Owner = this }.ShowDialog();
        // Comparing before and after means the refresh runs only when the dialog brings the
        // library online, such as a first-run token; the task is not awaited.
        if (!wasOnline && app.Library.IsOnlineAvailable && DataContext is MainViewModel vm)
            App.RefreshInBackgroundAsync(app.Library, vm);
    }
}
