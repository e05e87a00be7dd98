/*
 * Checks the pure rules with no network or database: how SeasonRules builds TMDB and Japanese
 * layouts, picks a group set, names, merges and measures progress; title sorting and display in
 * TitleRules; key shapes in TmdbKeys; EpisodeTitles.Pick. A fake HttpMessageHandler also feeds
 * TmdbClient scripted statuses to test its retries on 429.
 */
using System.Net;
using System.Net.Http.Headers;
using MyAnime.Core;
using MyAnime.Core.Tmdb;
using static MyAnime.Core.Tests.TempDb;

namespace MyAnime.Core.Tests;

public class RulesTests
{
    private static RawGroup Group(string name, int order, params EpisodeInfo[] eps) => new(name, order, eps);

    [Fact]
    public void Tmdb_layout_drops_empty_seasons_names_blank_ones_and_puts_specials_last()
    {
        // Input is unordered: season 2's blank name becomes "Saison 2", the empty season 3 is
        // dropped, and season 0 goes last under SpecialsName.
        var layout = SeasonRules.BuildTmdbLayout([(0, "Specials", [Ep(0, 1)]), (2, " ", [Ep(2, 1)]), (1, "Saison 1", [Ep(1, 1)]), (3, "Vide", [])]);
        Assert.Equal(SeasonMode.Tmdb, layout.Mode);
        Assert.Equal(["Saison 1", "Saison 2", SeasonRules.SpecialsName], layout.Seasons.Select(s => s.Name));
        Assert.True(layout.Seasons[^1].IsSpecials);
    }

    [Fact]
    public void Japanese_group_set_needs_95_percent_and_prefers_one_named_seasons()
    {
        var regular = Enumerable.Range(1, 20).Select(e => new EpisodeRef(1, e)).ToList();
        // Set(name, covered, groups) spreads S1E1 to S1E{covered} over the groups by episode
        // modulo group count; the name doubles as the set's id.
        RawGroupSet Set(string name, int covered, int groups) => new(name, name,
            Enumerable.Range(0, groups).Select(g => Group($"G{g}", g, Enumerable.Range(1, covered).Where(e => e % groups == g).Select(e => Ep(1, e)).ToArray())).ToList());

        // 18 of the 20 regular episodes is 90 %, under the 95 % needed, so no set is chosen.
        Assert.Null(SeasonRules.ChooseJapaneseGroupSet([Set("Many", 18, 4)], regular));
        // 19 of 20 is exactly 95 %; here the four-group set is preferred over the two-group set
        // covering all 20.
        Assert.Equal("Many", SeasonRules.ChooseJapaneseGroupSet([Set("Few", 20, 2), Set("Many", 19, 4)], regular)!.Name);
        // A set named "Seasons" wins over one with more groups at equal coverage; with no regular
        // episodes nothing is chosen.
        Assert.Equal("Seasons", SeasonRules.ChooseJapaneseGroupSet([Set("Many", 20, 4), Set("Seasons", 20, 2)], regular)!.Name);
        Assert.Null(SeasonRules.ChooseJapaneseGroupSet([Set("Seasons", 20, 2)], []));
    }

    [Fact]
    public void Japanese_layout_merges_parts_and_continuations_and_gathers_specials()
    {
        var set = new RawGroupSet("g", "Seasons",
        [
            Group("Specials", 5, Ep(0, 1)),
            Group("Season 1", 1, Ep(1, 1), Ep(1, 2)),
            Group("Season 1 Recap", 2, Ep(0, 2)),
            Group("Season 2 Part 1", 3, Ep(1, 3)),
            Group("Season 2 Part 2", 4, Ep(2, 1)),
            Group("シーズン3", 6, Ep(3, 1)),
            Group("Swordsmith Arc", 7, Ep(4, 1)),
        ]);
        // Groups are read by their order field; the recap's special joins Saison 1, both parts of
        // Season 2 merge, "シーズン3" becomes Saison 3, a named arc keeps its name after the number,
        // and specials gather last.
        var layout = SeasonRules.BuildJapaneseLayout(set);
        Assert.Equal(["Saison 1", "Saison 2", "Saison 3", "Saison 4 – Swordsmith Arc", SeasonRules.SpecialsName], layout.Seasons.Select(s => s.Name));
        // Saison 1 holds S1E1, S1E2 and S0E2, hence 3; every later season holds one.
        Assert.Equal([3, 2, 1, 1, 1], layout.Seasons.Select(s => s.Episodes.Count));
        Assert.Equal(new EpisodeRef(0, 2), layout.Seasons[0].Episodes[2].Ref);

        // The second argument is the season number; "Final" becomes "finale" and the colon is
        // kept.
        Assert.Equal("Saison finale partie 2", SeasonRules.TranslateSeasonName("The Final Season Part 2", 4));
        Assert.Equal("Saison 2: partie 1", SeasonRules.TranslateSeasonName("Season 2: Part 1", 2));

        // Stored names with a gap are renumbered on read.
        var gap = new SeasonLayout(SeasonMode.Japonais, [Season(1, "Saison 1", Ep(1, 1)), Season(3, "Saison 3", Ep(3, 1))]);
        Assert.Equal(["Saison 1", "Saison 2"], SeasonRules.MergeParts(gap).Seasons.Select(s => s.Name));
    }

    [Fact]
    public void Missing_specials_join_the_japanese_layout_and_progress_skips_them()
    {
        var jp = new SeasonLayout(SeasonMode.Japonais, [Season(1, "Saison 1", Ep(1, 1), Ep(1, 2)), Specials(Ep(0, 1))]);
        var tmdb = new SeasonLayout(SeasonMode.Tmdb, [Season(1, "Saison 1", Ep(1, 1), Ep(1, 2)), Specials(Ep(0, 1), Ep(0, 2))]);
        var shown = SeasonRules.WithMissingSpecials(jp, tmdb);
        Assert.Equal([new(0, 1), new(0, 2)], shown.Seasons[^1].Episodes.Select(e => e.Ref));
        // When the Japanese layout has every TMDB special, the same instance comes back.
        Assert.Same(jp, SeasonRules.WithMissingSpecials(jp, jp));

        Assert.Equal(("Saison 1", 1, 2), SeasonRules.Progress(shown, new HashSet<EpisodeRef> { new(1, 1) }));
        // Once every regular episode is seen the label becomes "Toutes les saisons", and the two
        // specials count in neither number.
        Assert.Equal(("Toutes les saisons", 2, 2), SeasonRules.Progress(shown, new HashSet<EpisodeRef> { new(1, 1), new(1, 2) }));
        Assert.Equal(("Aucun épisode", 0, 0), SeasonRules.Progress(new SeasonLayout(SeasonMode.Tmdb, [Specials(Ep(0, 1))]), new HashSet<EpisodeRef>()));
    }

    [Fact]
    public void Titles_sort_without_article_or_accents_and_group_by_letter()
    {
        // The typographic apostrophe ends the article too; "Lesson" keeps its "Les" because it is
        // not a separate word.
        Assert.Equal("ETE", TitleRules.SortKey("L’Été"));
        Assert.Equal("LESSON", TitleRules.SortKey("Lesson"));
        // Digits and non-Latin first letters group under '#'.
        Assert.Equal(('E', '#', '#'), (TitleRules.Letter("Les Étoiles"), TitleRules.Letter("86"), TitleRules.Letter("進撃の巨人")));
        Assert.Equal("Perso", TitleRules.DisplayTitle(" Perso ", "Fr", "En", "Orig"));
        Assert.Equal("En", TitleRules.DisplayTitle(null, " ", "En", "Orig"));
    }

    [Fact]
    public void Tmdb_keys_are_told_apart_by_shape()
    {
        // Three dot-separated base64url parts, the shape Detect expects of a read-access token.
        var token = "eyJhbGciOiJIUzI1NiJ9." + new string('a', 40) + ".sig_-1";
        Assert.Equal(TmdbKeyKind.ApiKey, TmdbKeys.Detect(" 0123456789abcdef0123456789ABCDEF "));
        Assert.Equal(TmdbKeyKind.ReadAccessToken, TmdbKeys.Detect(token));
        // A 'g' is not hex, so this 32-character key is refused; dropping the second dot from the
        // token refuses it too.
        Assert.Null(TmdbKeys.Detect("0123456789abcdef0123456789abcdeg"));
        Assert.Null(TmdbKeys.Detect(token.Replace(".sig", "sig")));
        Assert.Null(TmdbKeys.Detect(null));
        // The hint shows the last four characters after trimming.
        Assert.Equal("…CDEF", TmdbKeys.Hint("0123456789abcdef0123456789ABCDEF "));
        Assert.Throws<ArgumentException>(() => new TmdbClient("pas une clé"));
    }

    [Fact]
    public async Task Tmdb_client_retries_too_many_requests_three_times()
    {
        var replies = new Queue<HttpStatusCode>([HttpStatusCode.TooManyRequests, HttpStatusCode.OK]);
        // Replies feeds the client a fixed queue of statuses instead of a network.
        using var client = new TmdbClient("0123456789abcdef0123456789abcdef", new HttpClient(new Replies(replies)));
        Assert.True(await client.CheckKeyAsync());

        replies.Clear();
        for (var i = 0; i < 5; i++) replies.Enqueue(HttpStatusCode.TooManyRequests);
        await Assert.ThrowsAsync<TmdbException>(() => client.CheckKeyAsync());
        // Five 429s queued, the client sends the first request and three retries, then throws,
        // leaving one status unread.
        Assert.Single(replies);
    }

    /// <summary>Answers each request with the next status, asking for no wait before a retry.</summary>
    private sealed class Replies(Queue<HttpStatusCode> statuses) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var reply = new HttpResponseMessage(statuses.Dequeue()) { Content = new StringContent("""{"success":true}""") };
            // A zero Retry-After keeps the retries from waiting.
            reply.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.Zero);
            return Task.FromResult(reply);
        }
    }

    [Fact]
    public void Generic_episode_titles_give_way_to_english()
    {
        // "Épisode 3" is a generic title, so the trimmed English one is used.
        Assert.Equal("Retour", EpisodeTitles.Pick("Épisode 3", " Retour "));
        Assert.Equal("Episode 12 : Retour", EpisodeTitles.Pick("Episode 12 : Retour", "Back"));
        // A blank French title and a generic English one give no title at all.
        Assert.Null(EpisodeTitles.Pick(" ", "episode 3"));
    }
}
