using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using MyAnime.Core;
using MyAnime.Core.Tmdb;

namespace MyAnime.Core.Tests;

/// <summary>The online jobs, against the TMDB stand-in started here on a copy of its data file.</summary>
public class OnlineTests : IAsyncLifetime
{
    private const string Key = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// TMDB ids of the shows in the data file.
    /// </summary>
    private const int Guardians = 9001, NorthStar = 9002, PocketStars = 9003, Starfish = 9004;
    /// <summary>
    /// xUnit makes a new instance for each test, so every test edits its own copy of the data.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), $"tmdb-data-{Guid.NewGuid():N}.json");
    private readonly TempDb _db = new();
    private WebApplication _standIn = null!;
    private AnimeLibrary _library = null!;

    public async Task InitializeAsync()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "tmdb-data.json"), _data);
        // Port 0 lets the system pick a free port, and the Warning log level keeps request logs
        // out of the test output.
        _standIn = TmdbStandIn.Create(["--urls", "http://127.0.0.1:0", "--data", _data, "--Logging:LogLevel:Default=Warning"]);
        await _standIn.StartAsync();
        // The real address, with the chosen port, is known only after StartAsync; the trailing
        // slash is kept on the base URL.
        Environment.SetEnvironmentVariable("MYANIME_TMDB_URL", _standIn.Urls.First() + "/");
        _library = new AnimeLibrary(_db.Repo, new TmdbClient(Key));
    }

    public async Task DisposeAsync()
    {
        _library.Tmdb?.Dispose();
        await _standIn.DisposeAsync();
        _db.Dispose();
        File.Delete(_data);
    }

    [Fact]
    public async Task Key_check_accepts_the_known_key_and_token_only()
    {
        Assert.True(await _library.Tmdb!.CheckKeyAsync());
        var token = JsonNode.Parse(File.ReadAllText(_data))!["keys"]![1]!.GetValue<string>();
        using var bearer = new TmdbClient(token);
        Assert.True(await bearer.CheckKeyAsync());
        using var other = new TmdbClient("fedcba9876543210fedcba9876543210");
        Assert.False(await other.CheckKeyAsync());
        // An unknown key makes CheckKeyAsync return false, but a real call throws
        // TmdbKeyRejectedException instead.
        await Assert.ThrowsAsync<TmdbKeyRejectedException>(() => other.SearchTvAsync("etoile"));
    }

    [Fact]
    public async Task Online_search_keeps_anime_japanese_first_and_flags_owned_ones()
    {
        var results = await _library.SearchOnlineAsync("etoile");
        // The drama is dropped; the show with only the anime keyword stays.
        Assert.Equal([PocketStars, Guardians, NorthStar], results.Select(r => r.TmdbId));
        Assert.DoesNotContain(results, r => r.Owned);
        // Index 1 is Guardians; the year is expected from its first air date.
        Assert.Equal(("Les Gardiens de l'Étoile", "星の守り人", 2021), (results[1].Title, results[1].OriginalTitle, results[1].Year));

        await _library.AddFromTmdbAsync(PocketStars);
        // The uppercase query checks that Owned is set only for the show just added.
        Assert.Equal([PocketStars], (await _library.SearchOnlineAsync("ETOILE")).Where(r => r.Owned).Select(r => r.TmdbId));
        Assert.Empty(await _library.SearchOnlineAsync("mer"));
    }

    [Fact]
    public async Task Added_show_has_its_titles_both_layouts_poster_and_next_episode()
    {
        var id = await _library.AddFromTmdbAsync(Guardians);
        var a = _db.Repo.Get(id)!;
        Assert.Equal(("Les Gardiens de l'Étoile", "Guardians of the Star", "星の守り人", 2021), (a.TitleFr, a.TitleEn, a.TitleOriginal, a.Year));
        Assert.Equal((true, SeasonMode.Japonais, WatchStatus.AVoir), (a.HasJapaneseLayout, a.SeasonMode, a.Status));
        Assert.Equal(("Saison 2 · ép. 7", new DateOnly(2027, 1, 9)), (a.NextEpisodeLabel, a.NextEpisodeDate));
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "posters", "blank.png")), a.Poster);

        var tmdb = _db.Repo.GetLayout(id, SeasonMode.Tmdb)!;
        Assert.Equal(["Saison 1 6", "Saison 2 4", "Épisodes spéciaux 2"], tmdb.Seasons.Select(s => $"{s.Name} {s.Episodes.Count}"));
        // French titles, English where TMDB has no French one, none where it has neither.
        Assert.Equal(["Le Départ", "Le Veilleur", "The Comet"], tmdb.Seasons[0].Episodes.Take(3).Select(e => e.Title));
        Assert.Equal(["Starry Night Special", "La Fête des lanternes"], tmdb.Seasons[2].Episodes.Select(e => e.Title));
        // Episode 4 of Saison 2 has neither a French nor an English title.
        Assert.Null(tmdb.Seasons[1].Episodes[3].Title);
        Assert.Equal(["Saison 1 3", "Saison 2 7", "Épisodes spéciaux 1"],
            _db.Repo.GetLayout(id, SeasonMode.Japonais)!.Seasons.Select(s => $"{s.Name} {s.Episodes.Count}"));
        // The shown layout carries two specials although the Japanese one has one: the TMDB
        // special it lacks is added.
        Assert.Equal(2, _db.Repo.GetDisplayLayout(id)!.Seasons[^1].Episodes.Count);

        var north = _db.Repo.Get(await _library.AddFromTmdbAsync(NorthStar))!;
        // A show without a Japanese layout falls back to TMDB mode; its null poster is expected
        // too.
        Assert.Equal((false, SeasonMode.Tmdb, null, "North Star"), (north.HasJapaneseLayout, north.SeasonMode, north.Poster, north.TitleEn));

        await Assert.ThrowsAsync<InvalidOperationException>(() => _library.AddFromTmdbAsync(Guardians));
        await Assert.ThrowsAsync<TmdbException>(() => _library.AddFromTmdbAsync(1));
        Assert.Equal(2, _db.Repo.GetSummaries().Count);
    }

    [Fact]
    public async Task Update_all_reports_new_episodes_and_failures()
    {
        foreach (var show in new[] { Guardians, NorthStar, PocketStars }) await _library.AddFromTmdbAsync(show);
        // Marks S1E1–S1E3 and S2E2 of L'Étoile du Nord seen before the update.
        _db.Repo.SetSeen(_db.Repo.GetAll(withPosters: false).Single(a => a.TmdbId == NorthStar).Id, [new(1, 1), new(1, 2), new(1, 3), new(2, 2)], true);

        // A new episode of L'Étoile du Nord airs, and Étoiles de poche leaves TMDB.
        var data = JsonNode.Parse(File.ReadAllText(_data))!;
        var shows = data["shows"]!.AsArray();
        shows.Single(s => (int)s!["id"]! == NorthStar)!["seasons"]![2]!["episodes"]!.AsArray()
            .Add(new JsonObject { ["air_date"] = "2020-09-16", ["fr"] = "Le Pôle", ["en"] = "The Pole", ["runtime"] = 22 });
        shows.Remove(shows.Single(s => (int)s!["id"]! == PocketStars));
        // Written back before the update, so the next requests see the new episode and the removed
        // show.
        File.WriteAllText(_data, data.ToJsonString());

        var steps = new List<UpdateProgress>();
        // SynchronousProgress records each step before the await returns, so the list is complete
        // when asserted.
        var report = await _library.UpdateAllAsync(new SynchronousProgress(steps));
        Assert.Equal("✓ 2 animés à jour · L'Étoile du Nord : 1 nouvel épisode · 1 en échec (Étoiles de poche)", report.Summary());
        Assert.Equal([0, 1, 2], steps.Select(p => p.Done));
        // Updating all shows leaves season_rules_version unset; only the stale refresh writes it.
        Assert.Null(_db.Repo.GetMeta("season_rules_version"));

        var north = _db.Repo.GetSummaries().Single(s => s.DisplayTitle == "L'Étoile du Nord");
        Assert.Equal(("Saison 2", 1, 3), (north.ProgressLabel, north.Seen, north.Total));
    }

    [Fact]
    public async Task Stale_refresh_redoes_every_show_once_then_none()
    {
        await _library.AddFromTmdbAsync(Guardians);
        await _library.AddFromTmdbAsync(NorthStar);
        // Both shows are redone and version "3" recorded; the next call finds nothing stale, and a
        // library without a client returns 0.
        Assert.Equal(2, await _library.RefreshStaleAsync());
        Assert.Equal("3", _db.Repo.GetMeta("season_rules_version"));
        Assert.Equal(0, await _library.RefreshStaleAsync());
        Assert.Equal(0, await new AnimeLibrary(_db.Repo, null).RefreshStaleAsync());
    }

    /// <summary>Progress&lt;T&gt; posts to the thread pool; this one records each step as it is reported.</summary>
    private sealed class SynchronousProgress(List<UpdateProgress> steps) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => steps.Add(value);
    }
}
