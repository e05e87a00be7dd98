/*
 * Builds episode-indexed season layouts from either TMDB's numbered seasons or a set of AniList
 * groups. ChooseJapaneseGroupSet picks the set. BuildJapaneseLayout turns its groups into numbered
 * seasons with French names and folds specials, then MergeParts joins consecutive "partie N"
 * seasons and renumbers them. WithMissingSpecials adds TMDB specials absent from a Japanese
 * layout, and Progress reports the first unfinished regular season. The builders here give the
 * specials season Order int.MaxValue so it sorts after every regular season.
 */
using System.Text.RegularExpressions;

namespace MyAnime.Core;

/// <summary>
/// Construction des listes de saisons INDEXÉES PAR ÉPISODE. Deux sources :
///   Japonais  → l'ensemble de groupes AniList retenu.
///   TMDB      → une saison par numéro officiel.
/// </summary>
public static partial class SeasonRules
{
    public const string SpecialsName = "Épisodes spéciaux";

    public const int Version = 3;

    // ---------------------------------------------------------- TMDB (saisons officielles)

    /// <summary>Une saison par numéro renvoyé par TMDB, dans l'ordre des numéros : saisons vides jetées,
    /// saison 0 redirigée vers « Épisodes spéciaux ».</summary>
    public static SeasonLayout BuildTmdbLayout(IEnumerable<(int Season, string Name, IReadOnlyList<EpisodeInfo> Episodes)> seasons) =>
        new(SeasonMode.Tmdb, seasons.Where(s => s.Episodes.Count > 0)
            .Select(s => s.Season == 0
                ? new SeasonDef(int.MaxValue, SpecialsName, IsSpecials: true, s.Episodes)
                : new SeasonDef(s.Season, string.IsNullOrWhiteSpace(s.Name) ? $"Saison {s.Season}" : s.Name.Trim(), false, s.Episodes))
            .OrderBy(d => d.Order)
            .ToList());

    // ---------------------------------------------------------- Japonais (groupes AniList)

    public static RawGroupSet? ChooseJapaneseGroupSet(IReadOnlyList<RawGroupSet> candidates,
                                                      IReadOnlyCollection<EpisodeRef> regularEpisodes)
    {
        // Without regular episodes the coverage ratio below would divide by zero, so no set is
        // chosen.
        if (regularEpisodes.Count == 0) return null;
        RawGroupSet? best = null; var bestScore = int.MinValue;
        foreach (var set in candidates)
        {
            // Season 0 and lower refs are excluded, so only regular TMDB episodes count as
            // covered.
            var anilist = set.Groups.SelectMany(g => g.Episodes).Select(e => e.Ref).Where(r => r.TmdbSeason > 0).ToHashSet();
            var inAniList = regularEpisodes.Count(anilist.Contains);
            // A set must cover at least 95% of regular episodes: with 100 regular episodes, 94
            // covered gives 0.94 and the set is skipped.
            if ((double)inAniList / regularEpisodes.Count < 0.95) continue;
            var seasons = set.Groups.Count(g => !IsSpecialsGroup(g));
            if (seasons == 0) continue;
            // A set named "Seasons" with 2 non-special groups scores 102 and beats an unnamed set
            // with 5 groups; on equal scores the earlier candidate stays because the comparison is
            // strict.
            var score = seasons + (set.Name.Trim().Equals("Seasons", StringComparison.OrdinalIgnoreCase) ? 100 : 0);
            if (score > bestScore) { best = set; bestScore = score; }
        }
        return best;
    }

    /// <summary>Layout japonais depuis l'ensemble retenu : un groupe non spécial = une saison numérotée ; un groupe
    /// spécial qui prolonge la saison précédente y est fusionné, les autres vont dans « Épisodes spéciaux ». Puis MergeParts.</summary>
    public static SeasonLayout BuildJapaneseLayout(RawGroupSet set)
    {
        var seasons = new List<SeasonDef>();
        int number = 0;
        // Empty groups are dropped, and number counts only non-special groups, so special groups
        // never consume a season number.
        foreach (var g in set.Groups.Where(g => g.Episodes.Count > 0).OrderBy(g => g.Order))
        {
            if (IsSpecialsGroup(g))
            {
                var parent = seasons.FindLastIndex(d => !d.IsSpecials);
                // A group named "Season 2 Part 2" whose episodes are all TMDB season 0 translates
                // to "Saison 2 partie 2", which continues "Saison 2" and is merged into it. A bare
                // specials word never merges.
                if (!SpecialsWords().IsMatch(g.Name) && parent >= 0 && ContinuesSeason(TranslateSeasonName(g.Name, number + 1), seasons[parent].Name))
                {
                    seasons[parent] = seasons[parent] with { Episodes = seasons[parent].Episodes.Concat(g.Episodes).ToList() };
                    continue;
                }
                seasons.Add(new SeasonDef(int.MaxValue, SpecialsName, IsSpecials: true, g.Episodes)); continue;
            }
            number++;
            seasons.Add(new SeasonDef(number, TranslateSeasonName(g.Name, number), IsSpecials: false, g.Episodes));
        }
        // All specials, wherever they appeared, end up in one trailing season while regular
        // seasons keep their relative order.
        var specials = seasons.Where(d => d.IsSpecials).SelectMany(d => d.Episodes).ToList();
        var layout = seasons.Where(d => !d.IsSpecials).ToList();
        if (specials.Count > 0) layout.Add(new SeasonDef(int.MaxValue, SpecialsName, true, specials));
        return MergeParts(new SeasonLayout(SeasonMode.Japonais, layout));
    }

    [GeneratedRegex(@"\s*[-–:]?\s*partie\s+\d+\s*$", RegexOptions.IgnoreCase)] private static partial Regex TrailingPart();
    private static string BaseName(string name) => TrailingPart().Replace(name, "").Trim();
    /// <summary>
    /// Requiring a space after the base name keeps "Saison 1" from matching "Saison 10".
    /// </summary>
    private static bool ContinuesSeason(string candidate, string previous)
    { var b = BaseName(previous); return b.Length > 0 && candidate.Length > b.Length && candidate.StartsWith(b + " ", StringComparison.OrdinalIgnoreCase); }

    /// <summary>Fusionne les « partie N » consécutives d'une même saison, puis renumérote les saisons.</summary>
    public static SeasonLayout MergeParts(SeasonLayout layout)
    {
        var merged = new List<SeasonDef>();
        foreach (var item in layout.Seasons)
        {
            var part = !item.IsSpecials && TrailingPart().IsMatch(item.Name);
            var baseName = part ? TrailingPart().Replace(item.Name, "").Trim() : item.Name;
            // "Saison 2 partie 1" is added as "Saison 2", then "Saison 2 partie 2" matches that
            // name and its episodes are appended. A part following a differently named season
            // starts a new season under its stripped name.
            if (part && baseName.Length > 0 && merged.Count > 0 && !merged[^1].IsSpecials && merged[^1].Name == baseName)
                merged[^1] = merged[^1] with { Episodes = merged[^1].Episodes.Concat(item.Episodes).ToList() };
            else merged.Add(part && baseName.Length > 0 ? item with { Name = baseName } : item);
        }
        var n = 0;
        // Regular seasons get Order 1..n in list order, and names of the form "Saison <number>"
        // are rewritten with the new number while keeping their suffix. Other names keep their
        // text, and specials are left as they are.
        merged = merged.Select(d => { if (d.IsSpecials) return d; var m = NumberedSeason().Match(d.Name); return d with { Order = ++n, Name = m.Success ? $"Saison {n}{m.Groups["rest"].Value}" : d.Name }; }).ToList();
        // When every season matches in name, order and episode count, the input layout itself is
        // returned.
        return merged.Count == layout.Seasons.Count && merged.Zip(layout.Seasons).All(x => x.First.Name == x.Second.Name && x.First.Order == x.Second.Order && x.First.Episodes.Count == x.Second.Episodes.Count)
            ? layout : layout with { Seasons = merged };
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a bare specials name marks the group as specials
    /// whatever its episodes are.
    /// </summary>
    internal static bool IsSpecialsGroup(RawGroup g) => g.Episodes.Count > 0 && g.Episodes.All(e => e.Ref.TmdbSeason == 0) || SpecialsWords().IsMatch(g.Name);

    [GeneratedRegex(@"^\s*(specials?|extras?|ova|ovas|oad|bonus)\s*$", RegexOptions.IgnoreCase)] private static partial Regex SpecialsWords();
    /// <summary>
    /// A name containing any of these scripts is not translated and becomes plain "Saison
    /// {number}".
    /// </summary>
    [GeneratedRegex(@"\p{IsCJKUnifiedIdeographs}|\p{IsHiragana}|\p{IsKatakana}|\p{IsHangulSyllables}|\p{IsCyrillic}")] private static partial Regex NonLatin();
    [GeneratedRegex(@"^\s*(the\s+)?final\s+season(?<rest>.*)$", RegexOptions.IgnoreCase)] private static partial Regex FinalSeason();
    [GeneratedRegex(@"^\s*season\s+(?<n>\d+)(?<rest>.*)$", RegexOptions.IgnoreCase)] private static partial Regex SeasonN();
    [GeneratedRegex(@"\bpart\s+(?<n>\d+)\b", RegexOptions.IgnoreCase)] private static partial Regex PartN();
    [GeneratedRegex(@"^Saison\s+\d+(?:\.\d+)?(?<rest>.*)$")] private static partial Regex NumberedSeason();

    public static string TranslateSeasonName(string raw, int number)
    {
        var source = (raw ?? "").Trim();
        if (source.Length == 0 || NonLatin().IsMatch(source)) return $"Saison {number}";
        string? name = null;
        // "The Final Season Part 2" becomes "Saison finale Part 2", then "Saison finale partie 2".
        // A "Season N" name keeps its own N instead of the number argument.
        var final = FinalSeason().Match(source);
        if (final.Success) name = "Saison finale" + final.Groups["rest"].Value;
        else if (SeasonN().Match(source) is { Success: true } season) name = "Saison " + season.Groups["n"].Value + season.Groups["rest"].Value;
        // For an unrecognised name with number 3, "Swordsmith Arc" becomes "Saison 3 – Swordsmith
        // Arc".
        if (name is null) return $"Saison {number} – {source}";
        name = PartN().Replace(name, m => "partie " + m.Groups["n"].Value);
        // Runs of whitespace collapse to one space, and leftover spaces, colons and hyphens are
        // trimmed from both ends.
        return Regex.Replace(name, @"\s{2,}", " ").Trim(' ', ':', '-');
    }

    /// <summary>Ajoute au layout japonais les épisodes spéciaux TMDB qui y manquent.</summary>
    public static SeasonLayout WithMissingSpecials(SeasonLayout jp, SeasonLayout tmdb)
    {
        // Presence is checked across every season, so a TMDB special already placed in a regular
        // season is not added again.
        var present = jp.Seasons.SelectMany(s => s.Episodes).Select(e => e.Ref).ToHashSet();
        var missing = tmdb.Seasons.Where(s => s.IsSpecials).SelectMany(s => s.Episodes).Where(e => !present.Contains(e.Ref)).ToList();
        if (missing.Count == 0) return jp;
        var regular = jp.Seasons.Where(s => !s.IsSpecials).ToList();
        var specials = jp.Seasons.Where(s => s.IsSpecials).SelectMany(s => s.Episodes).Concat(missing).ToList();
        // Existing specials come first, then the missing ones, all in one trailing specials
        // season.
        return jp with { Seasons = regular.Append(new SeasonDef(int.MaxValue, SpecialsName, true, specials)).ToList() };
    }
    // ---------------------------------------------------------- progression

    /// <summary>Première saison (spéciaux exclus) non terminée + son total, ou « Toutes les saisons ».</summary>
    public static (string Season, int Seen, int Total) Progress(SeasonLayout layout, IReadOnlySet<EpisodeRef> seen)
    {
        var regular = layout.Seasons.Where(s => !s.IsSpecials).ToList();
        if (regular.Count == 0) return ("Aucun épisode", 0, 0);
        foreach (var s in regular)
        {
            // Seasons are checked in layout order. An empty season gives 0 < 0 and is skipped.
            // With seasons of 12 and 13 episodes and 12 and 4 seen, the result is the second
            // season's name with 4 and 13.
            var seenCount = s.Episodes.Count(e => seen.Contains(e.Ref));
            if (seenCount < s.Episodes.Count) return (s.Name, seenCount, s.Episodes.Count);
        }
        // Once every regular season is complete, seen and total both equal the sum of regular
        // episodes.
        var all = regular.Sum(s => s.Episodes.Count);
        return ("Toutes les saisons", all, all);
    }
}
