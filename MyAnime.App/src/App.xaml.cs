using System.Windows;
using MyAnime.App.Services;
using MyAnime.App.ViewModels;
using MyAnime.Core;
using MyAnime.Core.Data;
using MyAnime.Core.Tmdb;

namespace MyAnime.App;

public partial class App : Application
{
    private AnimeRepository? _repo;

    public AnimeLibrary Library { get; private set; } = null!;
    public static new App Current => (App)Application.Current;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Marking it handled keeps the app running after a UI-thread exception; only the message
        // is shown. Before the main window exists (MyAnime.db that cannot be opened, say), no
        // window would ever close, so the app stops instead of staying on unseen.
        DispatcherUnhandledException += (_, ex) =>
        {
            MessageBox.Show(ex.Exception.Message, "MyAnime", MessageBoxButton.OK, MessageBoxImage.Warning);
            ex.Handled = true;
            if (MainWindow is null) Shutdown();
        };

        _repo = new AnimeRepository(AppPaths.Database);
        var (key, keySource) = AppPaths.TmdbKey();
        TmdbClient? tmdb = null;
        // A key the client rejects counts as no key, so the first-run prompt still opens.
        try { if (key is not null) tmdb = new TmdbClient(key); }
        catch (ArgumentException) { keySource = TmdbKeySource.None; }

        Library = new AnimeLibrary(_repo, tmdb);
        var vm = new MainViewModel(Library);
        var window = new MainWindow { DataContext = vm };
        MainWindow = window;
        window.Show();

        // First run with no token: prompt for one straight away, since it's the whole point of the app.
        if (keySource == TmdbKeySource.None && Environment.GetEnvironmentVariable("MYANIME_OPEN") is null)
            window.Dispatcher.BeginInvoke(() => window.OpenSettings(firstRun: true));

        // Not awaited; RefreshInBackgroundAsync catches its own failures.
        _ = RefreshInBackgroundAsync(Library, vm);

        // Scripted launch: MYANIME_OPEN=welcome|settings|about|<title>
        switch (Environment.GetEnvironmentVariable("MYANIME_OPEN"))
        {
            case "about":
                // BeginInvoke defers the dialog until startup returns, so OnStartup is not blocked
                // on ShowDialog.
                window.Dispatcher.BeginInvoke(() => new AboutWindow { Owner = window }.ShowDialog());
                break;
            case "settings":
                window.Dispatcher.BeginInvoke(() => window.OpenSettings(firstRun: false));
                break;
            case "welcome":
                window.Dispatcher.BeginInvoke(() => window.OpenSettings(firstRun: true));
                break;
            // Any other non-empty value is a title fragment; only the first matching row opens,
            // and no match does nothing.
            case { Length: > 0 } needle:
                var hit = vm.Rows.FirstOrDefault(r => r.DisplayTitle.Contains(needle, StringComparison.OrdinalIgnoreCase));
                if (hit is not null) vm.OpenCommand.Execute(hit);
                break;
        }
    }

    /// <summary>Refresh any stale entries, then reload the grid if anything changed.</summary>
    internal static async Task RefreshInBackgroundAsync(AnimeLibrary library, MainViewModel vm)
    {
        // Refresh failures are dropped; the grid keeps what it already loaded.
        try
        {
            if (await library.RefreshStaleAsync() > 0 && vm.Detail is null)   // never reload out from under the user
                vm.Reload();
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The null checks cover an exit before OnStartup assigned these.
        Library?.Tmdb?.Dispose();
        _repo?.Dispose();
        base.OnExit(e);
    }
}
