using System.Text.RegularExpressions;

namespace MyAnime.Core.Tmdb;

/// <summary>What TMDB knows about a show, ready to store: one flat timeline plus the Japanese layout when TMDB has one.</summary>
public sealed record ImportedAnime(Anime Anime, SeasonLayout TmdbLayout, SeasonLayout? JapaneseLayout);

/// <summary>
/// TMDB marks a missing French title as "Episode 12". That string is never the title the show uses.
/// </summary>
public static partial class EpisodeTitles
{
    /// <summary>
    /// "Episode 12" and "épisode 3" count as missing. "Episode 12 : Retour" is kept as a title.
    /// </summary>
    [GeneratedRegex(@"^\s*(é|e)pisode\s*\d+\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Generic();

    public static bool IsMissing(string? name)
        => string.IsNullOrWhiteSpace(name) || Generic().IsMatch(name);

    /// <summary>The French title when there is one, else the English one, else null.</summary>
    public static string? Pick(string? french, string? english)
        => IsMissing(french) ? (IsMissing(english) ? null : english!.Trim()) : french!.Trim();
}

/// <summary>
/// Builds the data model from TMDB: the shared timeline, the Japanese layout, and the
/// display fields. Pure transformation plus the calls that feed it.
/// </summary>
public sealed class TmdbImporter(TmdbClient client)
{
    /// <summary>
    /// Each group set costs one request, so at most five are fetched.
    /// </summary>
    private const int MaxGroupSets = 5;

    public async Task<ImportedAnime> ImportAsync(int tmdbId, bool withPoster = true, CancellationToken ct = default)
    {
        var d = await client.GetTvAsync(tmdbId, ct).ConfigureAwait(false);

        // ---- The shared timeline, straight from the official seasons ----
        var seasons = new List<(int Number, string? Name, IReadOnlyList<EpisodeInfo> Episodes)>();
        var byRef = new Dictionary<EpisodeRef, EpisodeInfo>();

        // Every season TMDB lists with episodes is fetched, including 0 (specials and OAVs).
        foreach (var summary in d.Seasons.Where(s => s.EpisodeCount > 0).OrderBy(s => s.SeasonNumber))
        {
            var full = await client.GetSeasonAsync(tmdbId, summary.SeasonNumber, ct).ConfigureAwait(false);

            // French titles first; English is fetched only as the fallback.
            Dictionary<int, string?>? english = null;
            // The English request is made only when at least one French title is missing.
            if (full.Episodes.Any(e => EpisodeTitles.IsMissing(e.Name)))
            {
                var en = await client.GetSeasonAsync(tmdbId, summary.SeasonNumber, ct, "en-US").ConfigureAwait(false);
                // GroupBy keeps ToDictionary from throwing on a repeated episode number; the first
                // one wins.
                english = en.Episodes.GroupBy(e => e.EpisodeNumber).ToDictionary(g => g.Key, g => g.First().Name);
            }

            // A runtime of 0 or less is stored as null.
            var episodes = full.Episodes.OrderBy(e => e.EpisodeNumber).Select(e => new EpisodeInfo(
                new EpisodeRef(summary.SeasonNumber, e.EpisodeNumber),
                TmdbDates.Parse(e.AirDate),
                EpisodeTitles.Pick(e.Name, english?.GetValueOrDefault(e.EpisodeNumber)),
                e.Runtime is > 0 ? e.Runtime : null)).ToList();

            // byRef is what lets the group parts below reuse these exact instances.
            foreach (var ep in episodes) byRef[ep.Ref] = ep;
            seasons.Add((summary.SeasonNumber, summary.Name, episodes));
        }

        var tmdbLayout = SeasonRules.BuildTmdbLayout(seasons);

        // ---- The Japanese layout, when TMDB has a grouping that fits ----
        var groups = d.EpisodeGroups ?? await client.GetEpisodeGroupsAsync(tmdbId, ct).ConfigureAwait(false);
        var candidates = new List<RawGroupSet>();
        // Only groupings of type 6 are considered, taking the first MaxGroupSets in TMDB's order.
        foreach (var g in groups.Results.Where(g => g.Type == 6).Take(MaxGroupSets))
        {
            var full = await client.GetEpisodeGroupAsync(g.Id, ct).ConfigureAwait(false);
            var parts = full.Groups.Select(p => new RawGroup(
                p.Name ?? "",
                p.Order,
                // Reuse the same EpisodeInfo the timeline built, so both layouts share one identity.
                p.Episodes.Select(e =>
                {
                    var r = new EpisodeRef(e.SeasonNumber, e.EpisodeNumber);
                    // An episode missing from the fetched seasons gets a fresh entry with its air
                    // date but no title or runtime.
                    return byRef.TryGetValue(r, out var known) ? known : new EpisodeInfo(r, TmdbDates.Parse(e.AirDate), null, null);
                }).ToList())).ToList();

            candidates.Add(new RawGroupSet(g.Id, g.Name ?? "", parts));
        }

        // Seasons flagged IsSpecials are left out of the refs the group sets are matched against.
        var timelineRefs = tmdbLayout.Seasons.Where(s => !s.IsSpecials).SelectMany(s => s.Episodes).Select(e => e.Ref).ToList();
        var chosen = SeasonRules.ChooseJapaneseGroupSet(candidates, timelineRefs);
        var jpLayout = chosen is null ? null : SeasonRules.BuildJapaneseLayout(chosen);

        // ---- Display fields ----
        var now = DateTime.UtcNow;
        var anime = new Anime
        {
            TmdbId = d.Id,
            TitleFr = TranslatedName(d, "fr"),
            TitleEn = TranslatedName(d, "en"),
            TitleOriginal = d.OriginalName,
            Year = TmdbDates.Year(d.FirstAirDate),
            TmdbStatus = d.Status,
            PosterPath = d.PosterPath,
            Poster = withPoster ? await client.GetPosterAsync(d.PosterPath, ct).ConfigureAwait(false) : null,
            SeasonMode = jpLayout is null ? SeasonMode.Tmdb : SeasonMode.Japonais,
            HasJapaneseLayout = jpLayout is not null,
            NextEpisodeDate = TmdbDates.Parse(d.NextEpisodeToAir?.AirDate),
            NextEpisodeLabel = NextLabel(d.NextEpisodeToAir, jpLayout ?? tmdbLayout),
            AddedAt = now,
            FetchedAt = now,
        };

        return new ImportedAnime(anime, tmdbLayout, jpLayout);
    }

    /// <summary>TMDB stores localized titles in <c>translations</c>; the root <c>name</c> is wherever the show was added from.</summary>
    internal static string? TranslatedName(TmdbTvDetails d, string lang)
    {
        var list = d.Translations?.Translations ?? [];
        // Any language other than "fr" is pinned to US. If that pair is absent, any country with
        // that language is taken, e.g. fr-CA when fr-FR has no name.
        var country = lang == "fr" ? "FR" : "US";
        var t = list.FirstOrDefault(t => t.Language == lang && t.Country == country && !string.IsNullOrWhiteSpace(t.Data?.Name))
                ?? list.FirstOrDefault(t => t.Language == lang && !string.IsNullOrWhiteSpace(t.Data?.Name));
        return t?.Data?.Name?.Trim();
    }

    /// <summary>"Saison 2 · ép. 7", read from whichever layout contains the episode.</summary>
    internal static string? NextLabel(TmdbNextEpisode? next, SeasonLayout layout)
    {
        if (next is null) return null;

        var target = new EpisodeRef(next.SeasonNumber, next.EpisodeNumber);
        foreach (var s in layout.Seasons)
        {
            // The number shown is the position within the season, not TMDB's episode number. Ref
            // (1,20) sitting third in a part gives "… · ép. 3".
            var at = s.Episodes.ToList().FindIndex(e => e.Ref == target);
            if (at >= 0) return $"{s.Name} · ép. {at + 1}";
        }
        // Used when no season of the layout holds the episode.
        return $"Épisode {next.EpisodeNumber}";
    }
}
