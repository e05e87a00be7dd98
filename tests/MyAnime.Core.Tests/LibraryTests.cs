/*
 * Drives AnimeLibrary over a TempDb whose shows carry the fixed layouts from TempDb.Layouts, with
 * null as the second constructor argument so only local work runs. The tests cover toggling and
 * marking episodes seen, searching the collection, and the French summary built by UpdateReport.
 */
using MyAnime.Core;
using static MyAnime.Core.Tests.TempDb;

namespace MyAnime.Core.Tests;

public class LibraryTests
{
    [Fact]
    public void Toggle_and_mark_seen_up_to_follow_the_shown_layout()
    {
        using var db = new TempDb();
        var lib = new AnimeLibrary(db.Repo, null);
        var id = db.Add(1, "Ange");
        var layout = db.Repo.GetDisplayLayout(id)!;

        lib.ToggleEpisode(id, new(0, 1), true);
        lib.ToggleEpisode(id, new(0, 1), false);
        // Turning S0E1 on and then off must leave no seen row at all.
        Assert.Empty(db.Repo.GetSeen(id));

        // Japanese Saison 2, second tile (S2E1): all of Saison 1, then S1E3 and S2E1; specials untouched.
        lib.MarkSeenUpTo(id, layout, 1, 1);
        // Saison 1 (S1E1, S1E2) plus the first two tiles of Saison 2 (S1E3, S2E1) gives four refs;
        // ordering by season then episode makes the comparison independent of storage order.
        Assert.Equal([new(1, 1), new(1, 2), new(1, 3), new(2, 1)], db.Repo.GetSeen(id).OrderBy(r => (r.TmdbSeason, r.TmdbEpisode)));
        var row = db.Repo.GetSummaries()[0];
        // Progress is counted in the first season not yet finished: Saison 2 has two of its three
        // episodes seen.
        Assert.Equal(("Saison 2", 2, 3), (row.ProgressLabel, row.Seen, row.Total));

        // In the specials, only that season up to the tile.
        lib.MarkSeenUpTo(id, layout, 2, 5);
        // Season index 2 of the shown layout is the specials season, holding only S0E1, so S2E2
        // must stay unseen.
        Assert.Contains(new EpisodeRef(0, 1), db.Repo.GetSeen(id));
        Assert.DoesNotContain(new EpisodeRef(2, 2), db.Repo.GetSeen(id));
    }

    [Fact]
    public void Collection_search_ignores_case_accents_and_reads_other_titles()
    {
        using var db = new TempDb();
        var lib = new AnimeLibrary(db.Repo, null);
        db.Add(1, "L'Été de Kikoru", "Kikoru no Natsu");
        db.Add(2, "Ange");

        Assert.Equal(["L'Été de Kikoru"], lib.SearchCollection("ete").Select(s => s.DisplayTitle));
        Assert.Equal(["L'Été de Kikoru"], lib.SearchCollection("NATSU").Select(s => s.DisplayTitle));
        // A query of only spaces returns the whole collection rather than nothing.
        Assert.Equal(2, lib.SearchCollection("  ").Count);
        Assert.Empty(lib.SearchCollection("zzz"));
        Assert.False(lib.IsOnlineAvailable);
    }

    [Fact]
    public void Update_summary_names_changes_and_failures()
    {
        UpdateChange C(string t, int n, string next = "") => new(t, n, next);
        Assert.Equal("Aucun animé mis à jour", new UpdateReport(0, [], []).Summary());
        Assert.Equal("✓ 1 animé à jour · rien de nouveau", new UpdateReport(1, [], []).Summary());
        // Three changes are named and the other two fold into "et 2 autres"; a change with 0 new
        // episodes shows its next episode instead.
        Assert.Equal("✓ 12 animés à jour · A : 3 nouveaux épisodes · B : 1 nouvel épisode · C : prochain épisode 16 Jul · et 2 autres",
            new UpdateReport(12, [], [C("A", 3), C("B", 1), C("C", 0, "16 Jul"), C("D", 1), C("E", 1)]).Summary());
        // With max 1, only E is named; four failures show the first three names followed by an
        // ellipsis.
        Assert.Equal("✓ 2 animés à jour · E : 1 nouvel épisode · et 1 autre · 4 en échec (W, X, Y…)",
            new UpdateReport(2, ["W", "X", "Y", "Z"], [C("E", 1), C("F", 2)]).Summary(max: 1));
    }
}
