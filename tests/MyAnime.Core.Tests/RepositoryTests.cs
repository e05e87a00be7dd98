/*
 * Tests AnimeRepository on a TempDb: storing shows and reading summaries, keeping personal fields
 * through a TMDB update, deleting, and opening a database whose schema is at user_version 1.
 */
using Microsoft.Data.Sqlite;
using MyAnime.Core;
using MyAnime.Core.Data;
using static MyAnime.Core.Tests.TempDb;

namespace MyAnime.Core.Tests;

public class RepositoryTests
{
    [Fact]
    public void Stored_show_round_trips_and_keeps_personal_fields_through_a_tmdb_update()
    {
        using var db = new TempDb();
        var zebre = db.Add(100, "Le Zèbre", "Shimauma");
        var ange = db.Add(200, "Ange");

        // Sorted without the article; the Japanese layout is shown, with the TMDB special added.
        var rows = db.Repo.GetSummaries();
        Assert.Equal(["Ange", "Le Zèbre"], rows.Select(r => r.DisplayTitle));
        // Saison 1 of the Japanese layout has two episodes, none seen; SeasonCount counts the two
        // regular seasons, and the original title appears as the other title.
        Assert.Equal(("Saison 1", 0, 2, 2, "Shimauma"), (rows[1].ProgressLabel, rows[1].Seen, rows[1].Total, rows[1].SeasonCount, rows[1].OtherTitles));
        Assert.Equal(WatchStatus.AVoir, rows[1].Status);
        Assert.Equal("2020 · 2 saisons", rows[1].MetaLine);
        Assert.Equal([SeasonRules.SpecialsName], db.Repo.GetDisplayLayout(zebre)!.Seasons.Where(s => s.IsSpecials).Select(s => s.Name));

        db.Repo.SetSeen(zebre, [new(1, 1), new(1, 2)], true);
        // The comment is stored trimmed, as the later read shows.
        db.Repo.UpdateUserFields(zebre, WatchStatus.EnCours, 8, "  bien  ", "Zèbre rayé", SeasonMode.Tmdb);
        // A rating of 11 is rejected by SQLite itself, with SqliteException.
        Assert.Throws<SqliteException>(() => db.Repo.UpdateUserFields(zebre, WatchStatus.EnCours, 11, null, null, SeasonMode.Tmdb));

        var (tmdb, _) = Layouts();
        var fresh = new Anime { TmdbId = 100, TitleFr = "Le Zèbre (nouveau)", TitleOriginal = "Shimauma", AddedAt = DateTime.UtcNow, FetchedAt = DateTime.UtcNow };
        // Passing no Japanese layout removes it; the TMDB layout gains a third season.
        db.Repo.UpdateFromTmdb(zebre, fresh, tmdb with { Seasons = [.. tmdb.Seasons, Season(3, "Saison 3", Ep(3, 1))] }, null!);

        var a = db.Repo.Get(zebre)!;
        // Status, rating, comment and custom title survive the update while the French title takes
        // the new value.
        Assert.Equal((WatchStatus.EnCours, 8, "bien", "Zèbre rayé", "Le Zèbre (nouveau)"), (a.Status, a.Rating, a.Comment, a.DisplayTitle, a.TitleFr));
        // No Japanese layout any more: the mode falls back to TMDB's.
        Assert.Equal((SeasonMode.Tmdb, false), (a.SeasonMode, a.HasJapaneseLayout));
        Assert.Null(db.Repo.GetLayout(zebre, SeasonMode.Japonais));
        Assert.Equal(3, db.Repo.GetDisplayLayout(zebre)!.Seasons.Count(s => !s.IsSpecials));
        // Seen episodes are kept through the update.
        Assert.Equal(2, db.Repo.GetSeen(zebre).Count);

        db.Repo.Delete(zebre);
        Assert.Null(db.Repo.Get(zebre));
        // Deleting also removes the show's seen rows and layouts, and leaves the other show
        // untouched.
        Assert.Empty(db.Repo.GetSeen(zebre));
        Assert.Null(db.Repo.GetLayout(zebre, SeasonMode.Tmdb));
        Assert.Equal([200], db.Repo.AllTmdbIds());
        Assert.NotNull(db.Repo.Get(ange));
    }

    [Fact]
    public void A_version_one_database_gains_episode_titles_and_runtimes()
    {
        var path = Path.Combine(Path.GetTempPath(), $"myanime-{Guid.NewGuid():N}.db");
        using (var old = new SqliteConnection($"Data Source={path}"))
        {
            old.Open();
            using var cmd = old.CreateCommand();
            // Builds only the version-1 season_episode table, without title or runtime columns,
            // and stamps user_version 1.
            cmd.CommandText = """
                CREATE TABLE season_episode(season_id INTEGER NOT NULL, position INTEGER NOT NULL,
                  tmdb_season INTEGER NOT NULL, tmdb_episode INTEGER NOT NULL, air_date TEXT, PRIMARY KEY(season_id, position));
                PRAGMA user_version = 1;
                """;
            cmd.ExecuteNonQuery();
        }
        // Releases the pooled connection so the old database file is not held open when the
        // repository opens it.
        SqliteConnection.ClearAllPools();
        using (var repo = new AnimeRepository(path))
        {
            var id = repo.Add(new Anime { TmdbId = 1, TitleOriginal = "X", AddedAt = DateTime.UtcNow, FetchedAt = DateTime.UtcNow },
                new SeasonLayout(SeasonMode.Tmdb, [new SeasonDef(1, "Saison 1", false, [new EpisodeInfo(new(1, 1), new DateOnly(2020, 1, 2), "Début", 24)])]), null!);
            // Title and runtime round-trip, so the repository added those columns to the old
            // table.
            Assert.Equal(new EpisodeInfo(new(1, 1), new DateOnly(2020, 1, 2), "Début", 24), repo.GetLayout(id, SeasonMode.Tmdb)!.Seasons[0].Episodes[0]);
            repo.SetMeta("k", "1");
            // Setting the same key twice keeps only the last value.
            repo.SetMeta("k", "2");
            Assert.Equal("2", repo.GetMeta("k"));
        }
        File.Delete(path);
    }
}
