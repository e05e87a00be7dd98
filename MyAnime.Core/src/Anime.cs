using System;
using System.Collections.Generic;

namespace MyAnime.Core;

/// <summary>Stored as an int; anime.status defaults to 0, so a new show starts « À voir ».</summary>
public enum WatchStatus { AVoir, EnCours, EnPause, Termine, Abandonne }

/// <summary>
/// A layout's mode (season.mode) and a show's chosen split (anime.season_mode). The SQL forces 1
/// when there is no Japanese layout and defaults to 0, so the Japanese split shows first when it exists.
/// </summary>
public enum SeasonMode { Japonais = 0, Tmdb = 1 }

public sealed class Anime
{
    public long Id { get; set; }
    public int TmdbId { get; set; }

    /// <summary>Titre FR tel que retourné par TMDB (auto-mis à jour à chaque mise à jour).</summary>
    public string? TitleFr { get; set; }

    /// <summary>Renommage manuel (prioritaire sur TitleFr pour l'affichage).</summary>
    public string? TitleFrCustom { get; set; }

    public string? TitleEn { get; set; }
    public string? TitleOriginal { get; set; }
    public int? Year { get; set; }

    public WatchStatus Status { get; set; }
    public int? Rating { get; set; }
    public string? Comment { get; set; }
    public SeasonMode SeasonMode { get; set; }
    public bool HasJapaneseLayout { get; set; }

    /// <summary>Date de la prochaine sortie connue (saison en cours OU nouvelle saison dont l’annonce est tombée).</summary>
    public DateOnly? NextEpisodeDate { get; set; }

    /// <summary>Saison concernée par <see cref="NextEpisodeDate"/>. Null = le prochain élément est dans la saison en cours.</summary>
    public string? NextEpisodeLabel { get; set; }

    /// <summary>
    /// Statut renvoyé par TMDB (« Ended », « Returning Series », « Canceled »…).
    /// Source de vérité pour décider si une série est considérée « terminée » : TMDB seul.
    /// </summary>
    public string? TmdbStatus { get; set; }

    public string? PosterPath { get; set; }

    /// <summary>Image chargée paresseusement (lazy) ; jamais incluse dans la liste de base.</summary>
    public byte[]? Poster { get; set; }

    public DateTime AddedAt { get; set; }
    public DateTime FetchedAt { get; set; }

    /// <summary>
    /// Recomputed on every read; SortKey and Letter are built from it, so a rename through
    /// TitleFrCustom can change sort order and letter.
    /// </summary>
    public string DisplayTitle => TitleRules.DisplayTitle(TitleFrCustom, TitleFr, TitleEn, TitleOriginal);
    public string SortKey => TitleRules.SortKey(DisplayTitle);
    public char Letter => TitleRules.Letter(DisplayTitle);
}

/// <summary>Ligne de liste.</summary>
public sealed record AnimeSummary(
    long Id,
    string DisplayTitle,
    string? OtherTitles,
    int? Year,
    WatchStatus Status,
    int SeasonCount,
    string ProgressLabel,
    int Seen,
    int Total,
    string? NextEpisodeLabel,
    byte[]? Poster)
{
    /// <summary>
    /// Same TitleRules calls as Anime, so a summary sorts and groups like its entity when their
    /// DisplayTitle matches.
    /// </summary>
    public string SortKey => TitleRules.SortKey(DisplayTitle);
    public char Letter => TitleRules.Letter(DisplayTitle);

    /// <summary>Ligne d'infos sous le titre : « 2017 · 8 saisons · Prochain : 16 Jul … ».</summary>
    public string MetaLine
    {
        get
        {
            // Year is skipped when null and the next release when blank, but the season count is
            // always shown; e.g. Year 2017, 8 seasons, label "16 Jul" give "2017 · 8 saisons ·
            // Prochain : 16 Jul".
            var parts = new List<string>();
            if (Year is { } y) parts.Add(y.ToString());
            // Zero and one both take the singular: 0 gives "0 saison", 1 gives "1 saison", 2 gives
            // "2 saisons".
            parts.Add(SeasonCount <= 1 ? $"{SeasonCount} saison" : $"{SeasonCount} saisons");
            if (!string.IsNullOrWhiteSpace(NextEpisodeLabel))
                parts.Add("Prochain : " + NextEpisodeLabel);
            return string.Join(" · ", parts);
        }
    }
}

/// <summary>
/// Un regroupement d'épisodes tel que reçu, avant le découpage en saisons.
/// </summary>
public sealed record RawGroup(string Name, int Order, IReadOnlyList<EpisodeInfo> Episodes);
