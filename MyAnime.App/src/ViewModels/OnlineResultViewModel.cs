/*
 * Turns an online search result into display fields once at construction; only the owned and
 * adding flags stay observable.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MyAnime.Core;
using System.Linq;

namespace MyAnime.App.ViewModels;

public sealed partial class OnlineResultViewModel : ObservableObject
{
    public OnlineResultViewModel(OnlineResult r)
    {
        TmdbId = r.TmdbId;
        Title = r.Title;
        // Blank parts are dropped, so an original title "Akira" with no year gives just "Akira".
        Subtitle = string.Join(" · ", new[] { r.OriginalTitle, r.Year?.ToString() }.Where(s => !string.IsNullOrWhiteSpace(s)));
        YearText = r.Year?.ToString() ?? "?";
        // The base, from the environment variable or the default, must end in a slash because the
        // size path is appended directly.
        PosterUrl = r.PosterPath == null ? null : (Environment.GetEnvironmentVariable("MYANIME_TMDB_URL") ?? "https://image.tmdb.org/") + "t/p/w185" + r.PosterPath;
        _owned = r.Owned;
    }

    public int TmdbId { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public string YearText { get; }
    public string? PosterUrl { get; }

    [ObservableProperty] private bool _owned;
    [ObservableProperty] private bool _isAdding;
}
