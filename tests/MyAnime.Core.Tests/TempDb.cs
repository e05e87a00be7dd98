/*
 * Each TempDb opens an AnimeRepository on its own temporary file and deletes that file on
 * disposal; static helpers build episodes, seasons, specials and the two fixed layouts that Add
 * stores with each show.
 */
using MyAnime.Core;
using MyAnime.Core.Data;

namespace MyAnime.Core.Tests;

/// <summary>A temporary database and the layouts the library tests store in it.</summary>
public sealed class TempDb : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"myanime-{Guid.NewGuid():N}.db");
    public AnimeRepository Repo { get; }
    public TempDb() => Repo = new AnimeRepository(Path);
    public void Dispose()
    {
        Repo.Dispose();
        // The repository is disposed first so the file is no longer in use when deleted.
        File.Delete(Path);
    }

    /// <summary>
    /// Episodes built here have no air date.
    /// </summary>
    public static EpisodeInfo Ep(int season, int episode, string? title = null) => new(new EpisodeRef(season, episode), null, title);

    public static SeasonDef Season(int order, string name, params EpisodeInfo[] episodes) => new(order, name, false, episodes);

    /// <summary>
    /// Order int.MaxValue keeps specials after every numbered season.
    /// </summary>
    public static SeasonDef Specials(params EpisodeInfo[] episodes) => new(int.MaxValue, SeasonRules.SpecialsName, true, episodes);

    /// <summary>TMDB: S1 of 3, S2 of 2, one special. Japanese: S1E1-2, then S1E3 with S2.</summary>
    public static (SeasonLayout Tmdb, SeasonLayout Jp) Layouts() => (
        new(SeasonMode.Tmdb, [Season(1, "Saison 1", Ep(1, 1), Ep(1, 2), Ep(1, 3)), Season(2, "Saison 2", Ep(2, 1), Ep(2, 2)), Specials(Ep(0, 1))]),
        new(SeasonMode.Japonais, [Season(1, "Saison 1", Ep(1, 1), Ep(1, 2)), Season(2, "Saison 2", Ep(1, 3), Ep(2, 1), Ep(2, 2))]));

    /// <summary>
    /// Stores the show in Japanese mode with both layouts, year 2020, and the French title as
    /// original when none is given.
    /// </summary>
    public long Add(int tmdbId, string titleFr, string? original = null)
    {
        var (tmdb, jp) = Layouts();
        return Repo.Add(new Anime
        {
            TmdbId = tmdbId, TitleFr = titleFr, TitleOriginal = original ?? titleFr, Year = 2020,
            SeasonMode = SeasonMode.Japonais, HasJapaneseLayout = true,
            AddedAt = DateTime.UtcNow, FetchedAt = DateTime.UtcNow,
        }, tmdb, jp);
    }
}
