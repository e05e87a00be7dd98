/*
 * Settings window that checks, saves or removes the TMDB key, reports the collection's size and
 * location, and opens the app folder or web links. The constructor fills the key status and the
 * collection summary once. After a key is saved or removed, RefreshKey redraws the status and the
 * library's Tmdb client is replaced, so later downloads use the new key. In first-run mode the
 * close button starts as "Plus tard" and becomes "C'est parti" as soon as any key is available.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Navigation;
using MyAnime.App.Services;
using MyAnime.Core;
using MyAnime.Core.Tmdb;

namespace MyAnime.App;

/// <summary>
/// Réglages : clé TMDB (avec <c>firstRun</c>, l'écran d'accueil après une
/// installation fraîche), dossier de l'application (donc de la collection) et liens.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly AnimeLibrary _library;

    public SettingsWindow(AnimeLibrary library, bool firstRun = false)
    {
        InitializeComponent();
        _library = library;
        // First-run mode shows the welcome banner and moves focus to the key box once the window
        // has loaded.
        if (firstRun)
        {
            WelcomeBanner.Visibility = Visibility.Visible;
            CloseButton.Content = "Plus tard";
            Loaded += (_, _) => KeyBox.Focus();
        }
        RefreshKey();
        RefreshCollection();
    }

    /// <summary>Affiche dans quel état est la clé TMDB et propose de la remplacer ou la retirer.</summary>
    private void RefreshKey()
    {
        var (key, source) = AppPaths.TmdbKey();
        // The key source picks the message. A saved file shows only TmdbKeys.Hint of the key,
        // while the built-in key and no key get fixed texts; only the no-key case uses the warning
        // brush.
        KeyStatus.Text = source switch
        {
            TmdbKeySource.File =>
                $"✓ Ta clé est enregistrée (elle se termine par {TmdbKeys.Hint(key)}). La recherche en ligne est active.",
            TmdbKeySource.Embedded =>
                "✓ Clé de développement intégrée à cette version. Pour utiliser la tienne, colle-la ci-dessous.",
            _ =>
                "Aucune clé : la recherche en ligne et la mise à jour des fiches sont désactivées.",
        };
        KeyStatus.Foreground = (System.Windows.Media.Brush)FindResource(
            source == TmdbKeySource.None ? "StatusPause" : "StatusDone");
        // Only a key saved to file can be removed, so the built-in key gets no remove button.
        RemoveKeyButton.Visibility = source == TmdbKeySource.File ? Visibility.Visible : Visibility.Collapsed;
        // Dans le cas de la clé intégrée, l'utilisateur n'a pas besoin de mettre la sienne.
        if (source != TmdbKeySource.None && CloseButton.Content as string == "Plus tard")
            CloseButton.Content = "C'est parti";
    }

    private void KeyBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Saving is possible only for non-blank text, and typing hides any earlier result message.
        SaveKeyButton.IsEnabled = KeyBox.Text.Trim().Length > 0;
        KeyMessage.Visibility = Visibility.Collapsed;
    }

    /// <summary>Vérifie la clé auprès de TMDB avant de l'enregistrer.</summary>
    private async void SaveKey_Click(object sender, RoutedEventArgs e)
    {
        string key = KeyBox.Text.Trim();
        // Text that Detect does not recognise as a key is rejected here, without any network call.
        if (TmdbKeys.Detect(key) is null)
        {
            ShowKeyMessage("Ça ne ressemble pas à une clé TMDB. La « Clé de l'API » fait 32 caractères " +
                          "(chiffres et lettres de a à f) ; le jeton commence par « eyJ ».", error: true);
            return;
        }
        // The button stays disabled during the check so a second click cannot start a parallel
        // verification.
        SaveKeyButton.IsEnabled = false;
        ShowKeyMessage("Vérification auprès de TMDB…", error: false);

        // The candidate client is disposed on every failure path; on success it is handed to the
        // library, which then holds it.
        var candidate = new TmdbClient(key);
        try
        {
            if (!await candidate.CheckKeyAsync())
            {
                candidate.Dispose();
                ShowKeyMessage("TMDB refuse cette clé. Vérifie que tu as copié la clé en entier, sans espace.", error: true);
                return;
            }
            // The key reaches the disk only after TMDB has accepted it.
            AppPaths.SaveTmdbKey(key);
            _library.Tmdb = candidate; // les téléchargements suivants l'utilisent
            // Clear raises TextChanged, which hides KeyMessage, so the success message must be
            // shown after it; the finally block then leaves the save button disabled for the now
            // empty box.
            KeyBox.Clear();
            RefreshKey();
            ShowKeyMessage("Clé vérifiée et enregistrée (fichier tmdb.key, à côté de l'appli).", error: false);
        }
        catch (UnauthorizedAccessException)
        {
            candidate.Dispose();
            ShowKeyMessage("Impossible d'écrire le fichier tmdb.key : place le dossier de MyAnime ailleurs que dans « Program Files » (par exemple dans Documents).",
                error: true);
        }
        catch (Exception ex)
        {
            candidate.Dispose();
            ShowKeyMessage("Vérification impossible (pas d'Internet ?) : " + ex.Message, error: true);
        }
        finally
        {
            // The button state follows the box content again, whatever the outcome.
            SaveKeyButton.IsEnabled = KeyBox.Text.Trim().Length > 0;
        }
    }

    /// <summary>Retire la clé enregistrée ; la clé fournie avec le programme prend le relais.</summary>
    private void RemoveKey_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is removed unless the user answers Yes.
        if (MessageBox.Show(this,
                "Retirer ta clé TMDB de MyAnime ? La recherche en ligne sera désactivée jusqu'à ce que tu en remettes une.",
                "MyAnime", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        AppPaths.DeleteTmdbKey();
        // Once the file is deleted, the key is looked up again. If another source still yields
        // one, the library gets a fresh client for it; otherwise its Tmdb client becomes null.
        string? fallback = AppPaths.TmdbKey().Key;
        _library.Tmdb = fallback is null ? null : new TmdbClient(fallback);
        RefreshKey();
        ShowKeyMessage("Clé retirée.", error: false);
    }

    private void ShowKeyMessage(string text, bool error)
    {
        KeyMessage.Text = text;
        // Errors use the StatusPause brush and other messages use Muted.
        KeyMessage.Foreground = (System.Windows.Media.Brush)FindResource(error ? "StatusPause" : "Muted");
        KeyMessage.Visibility = Visibility.Visible;
    }

    private void RefreshCollection()
    {
        int count = _library.Repository.GetSummaries().Count;
        string plural = count switch { 0 => "aucun animé", 1 => "1 animé", _ => $"{count} animés" };
        // Size is in units of 1048576 bytes, for example 5,767,168 bytes gives 5.5. The "0.#"
        // format keeps at most one decimal and drops a trailing ".0", and a missing database shows
        // 0.
        double mb = File.Exists(AppPaths.Database) ? new FileInfo(AppPaths.Database).Length / 1048576.0 : 0;
        CollectionText.Text =
            $"{plural}, enregistrés dans {AppPaths.Database} ({mb:0.#} Mo, jaquettes comprises). " +
            "Copie le dossier de l'appli pour tout emporter.";
    }

    /// <summary>
    /// Quoting keeps a folder path that contains spaces as a single argument to explorer.
    /// </summary>
    private void OpenAppFolder_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{AppPaths.BaseDir}\"") { UseShellExecute = true });

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Shell execution opens the URL with the system's default handler, and Handled stops any
        // further processing of the navigation.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
