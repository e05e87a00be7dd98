using MyAnime.Core.Data;
using MyAnime.Core.Tmdb;

namespace MyAnime.Core;

/// <summary>
/// Summary example: Updated 12 with 5 changes and max 3 gives three change phrases, then "et 2
/// autres". NewEpisodes 0 means only the next-episode label changed.
/// </summary>
public sealed record UpdateReport(int Updated, IReadOnlyList<string> Failed, IReadOnlyList<UpdateChange> Changes)
{
    /// Phrase-résumé : "✓ 12 animés à jour · 3 nouveaux pour Renai Circulation · 5 nouveaux pour Bocchi"
    public string Summary(int max = 3)
    {
        var parts = new List<string>();
        parts.Add(Updated == 0 ? "Aucun animé mis à jour"
                 : Updated == 1 ? "✓ 1 animé à jour"
                 : $"✓ {Updated} animés à jour");
        if (Changes.Count == 0 && Updated > 0)
            parts.Add("rien de nouveau");
        foreach (var c in Changes.Take(max))
            parts.Add(c.NewEpisodes switch
            {
                0 => $"{c.Title} : prochain épisode {c.NextEpisode}",
                1 => $"{c.Title} : 1 nouvel épisode",
                _ => $"{c.Title} : {c.NewEpisodes} nouveaux épisodes"
            });
        if (Changes.Count > max)
            parts.Add($"et {Changes.Count - max} autre{(Changes.Count - max > 1 ? "s" : "")}");
        // At most three failed titles are named; an ellipsis marks that more were cut.
        if (Failed.Count > 0)
            parts.Add($"{Failed.Count} en échec ({string.Join(", ", Failed.Take(3))}{(Failed.Count > 3 ? "…" : "")})");
        return string.Join(" · ", parts);
    }
}

// ===================================================================
//  AnimeLibrary — usecase coeur : recherche locale + TMDB
// ===================================================================

public sealed class AnimeLibrary
{
    private const string RulesKey = "season_rules_version";
    /// <summary>
    /// Upper bound on concurrent TMDB imports in UpdateAllAsync.
    /// </summary>
    private const int Parallel = 4;

    public AnimeRepository Repository { get; }

    /// Client TMDB, échangeable : mis à jour si la Clé API est saisie après l'ouverture.
    public TmdbClient? Tmdb { get; set; }

    public bool IsOnlineAvailable => Tmdb != null;

    public static readonly TimeSpan MaxCacheAge = TimeSpan.FromDays(170);

    public AnimeLibrary(AnimeRepository repo, TmdbClient? initialTmdb)
    {
        Repository = repo;
        Tmdb = initialTmdb;
    }

    // ------------------------------------------------------------------
    // Recherche dans la collection locale
    // ------------------------------------------------------------------
    public IReadOnlyList<AnimeSummary> SearchCollection(string query)
    {
        // Query and titles both go through SortKey and are compared ordinally. A query that
        // normalizes to empty returns the whole collection.
        var q = TitleRules.SortKey(query);
        var all = Repository.GetSummaries();
        if (q.Length == 0) return all;
        return all.Where(s => TitleRules.SortKey(s.DisplayTitle).Contains(q, StringComparison.Ordinal)
                           || TitleRules.SortKey(s.OtherTitles).Contains(q, StringComparison.Ordinal))
                  .ToList();
    }

    // ------------------------------------------------------------------
    // Recherche en ligne — animés seulement, japonais en tête
    // ------------------------------------------------------------------
    /// Les mots-clés ne sont demandés que pour les résultats que l'heuristique seule ne reconnaît
    /// pas comme animés.
    public async Task<IReadOnlyList<OnlineResult>> SearchOnlineAsync(string query, CancellationToken ct = default)
    {
        // Read once so that swapping Tmdb mid-search does not mix clients.
        var tmdb = Tmdb;
        if (tmdb is null || string.IsNullOrWhiteSpace(query)) return Array.Empty<OnlineResult>();
        // No ConfigureAwait(false) on the awaits before AllTmdbIds: the repository's one connection
        // is the caller's, so it is read on the caller's thread, as the update loops write on it.
        var resp = await tmdb.SearchTvAsync(query.Trim(), ct);
        // Keywords are fetched only for results the heuristic alone rejects. The others get no
        // entry in kw, so they are checked again with null.
        var candidates = resp.Results.Where(r => !r.IsAnime(null)).ToList();

        // Mots-clés : requêtes parallèles, chaque échec retombe sur l'heuristique seule
        var keywordTasks = candidates.Select(async r =>
        {
            try { return (r.Id, (IReadOnlyCollection<int>)(await tmdb.GetKeywordsAsync(r.Id, ct).ConfigureAwait(false))
                                                          .Results.Select(k => k.Id).ToHashSet()); }
            catch (Exception) when (!ct.IsCancellationRequested) { return (r.Id, (IReadOnlyCollection<int>)Array.Empty<int>()); }
        });
        var kw = (await Task.WhenAll(keywordTasks)).ToDictionary(k => k.Item1, k => k.Item2);

        var owned = Repository.AllTmdbIds();
        return resp.Results
            .Where(r => r.IsAnime(kw.GetValueOrDefault(r.Id)))
            .OrderByDescending(r => r.IsJapanese)
            .Select(r => new OnlineResult(r.Id, r.Name ?? r.OriginalName ?? "(sans titre)",
                r.OriginalName, r.Year, r.PosterPath, owned.Contains(r.Id)))
            .ToList();
    }

    /// Importe un animé TMDB dans la collection (idempotent).
    public async Task<long> AddFromTmdbAsync(int tmdbId, CancellationToken ct = default)
    {
        var client = Tmdb ?? throw new InvalidOperationException("Clé TMDB absente : ajoute-la dans les Réglages.");
        // Checked before any network call; an owned title throws instead of being imported again.
        if (Repository.ContainsTmdb(tmdbId))
            throw new InvalidOperationException("Cet animé est déjà dans ta collection.");

        // Back on the caller's thread, which owns the repository's one connection.
        var imported = await new TmdbImporter(client).ImportAsync(tmdbId, withPoster: true, ct);
        return Repository.Add(imported.Anime, imported.TmdbLayout, imported.JapaneseLayout);
    }

    /// Re-télécharge les animés dont le cache TMDB est périmé (âge > MaxCacheAge), ou tous si les
    /// règles de découpage des saisons ont changé depuis le dernier passage. Séquentiel.
    public async Task<int> RefreshStaleAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var client = Tmdb;
        if (client == null) return 0;
        var all = Repository.GetAll(withPosters: false);
        // A missing, unparseable or older rules version forces every title to be refreshed, not
        // only stale ones.
        bool rulesChanged = !int.TryParse(Repository.GetMeta(RulesKey), out var version) || version < SeasonRules.Version;
        var importer = new TmdbImporter(client);
        int n = 0;
        foreach (var a in all.Where(a => rulesChanged || DateTime.UtcNow - a.FetchedAt > MaxCacheAge))
        {
            progress?.Report(a.DisplayTitle);
            // No per-title catch: one failure aborts the loop, and the version is not written, so
            // the next run redoes everything.
            var im = await importer.ImportAsync(a.TmdbId, withPoster: true, ct);
            Repository.UpdateFromTmdb(a.Id, im.Anime, im.TmdbLayout, im.JapaneseLayout);
            n++;
        }
        if (rulesChanged)
            Repository.SetMeta(RulesKey, SeasonRules.Version.ToString());
        return n;
    }

    // ------------------------------------------------------------------
    // Mise à jour de toute la collection depuis TMDB
    // ------------------------------------------------------------------

    /// Re-télécharge la fiche TMDB de chaque animé (4 en parallèle), remplace le cache de la
    /// disposition, et compare le nombre d'épisodes avant/après pour produire un rapport. En cas
    /// d'échec d'un animé, il est listé dans Failed mais le reste continue — l'annulation est
    /// remontée. La disposition japonaise personnalisée est conservée (UpdateFromTmdb ne remplace
    /// que le cache TMDB).
    public async Task<UpdateReport> UpdateAllAsync(IProgress<UpdateProgress>? progress = null, CancellationToken ct = default)
    {
        var client = Tmdb ?? throw new InvalidOperationException("Clé TMDB absente : ajoute-la dans les Réglages.");
        var all = Repository.GetAll(withPosters: false);

        // Compte d'épisodes visibles avant (Spéciaux exclus) + libellé du prochain épisode
        int CountVisible(long id)
        {
            var cur = Repository.GetDisplayLayout(id);
            return cur?.Seasons.Where(s => !s.IsSpecials).Sum(s => s.Episodes.Count) ?? 0;
        }
        // Snapshot taken before any write, so the changes can be diffed afterwards.
        var before = all.ToDictionary(a => a.Id, a => (CountVisible(a.Id), a.NextEpisodeLabel));

        // Téléchargement en parallèle ; les écritures dans le repo se font séquentiellement ensuite
        var importer = new TmdbImporter(client);
        using var gate = new SemaphoreSlim(Parallel);
        async Task<ImportedAnime> Download(Anime a)
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try { return await importer.ImportAsync(a.TmdbId, withPoster: true, ct).ConfigureAwait(false); }
            finally { gate.Release(); }
        }
        // All downloads start here, but the gate lets only Parallel of them run at once. Awaiting
        // them in list order keeps repository writes sequential and in collection order.
        var downloads = all.Select(Download).ToList();

        var failed = new List<string>();
        for (int i = 0; i < all.Count; i++)
        {
            progress?.Report(new UpdateProgress(i, all.Count, all[i].DisplayTitle));
            try
            {
                var im = await downloads[i];
                Repository.UpdateFromTmdb(all[i].Id, im.Anime, im.TmdbLayout, im.JapaneseLayout);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            { failed.Add(all[i].DisplayTitle); }
        }
        // The rules version is recorded only when every title succeeded. Otherwise
        // RefreshStaleAsync will redo them all.
        if (failed.Count == 0)
            Repository.SetMeta(RulesKey, SeasonRules.Version.ToString());

        var changes = Repository.GetAll(withPosters: false)
            .Where(a => before.ContainsKey(a.Id))
            .Select(a => new { a, n = CountVisible(a.Id) - before[a.Id].Item1, meta = before[a.Id].Item2 })
            .Where(x => x.n > 0 || (x.a.NextEpisodeLabel is { } nx && nx != x.meta))
            .Select(x => new UpdateChange(x.a.DisplayTitle, Math.Max(0, x.n), x.a.NextEpisodeLabel))
            .OrderByDescending(c => c.NewEpisodes)
            .ToList();
        // Updated excludes failures. For example, 20 titles with 2 failures give 18.
        return new UpdateReport(all.Count - failed.Count, failed, changes);
    }

    // ------------------------------------------------------------------
    // Raccourci opérations fréquentes
    // ------------------------------------------------------------------
    public void ToggleEpisode(long animeId, EpisodeRef ep, bool seen)
        => Repository.SetSeen(animeId, new[] { ep }, seen);

    /// "Marquer vu jusqu'ici" — coche le saison[seasonIndex][0..episodeIndex] ET tout ce qui les précède.
    public void MarkSeenUpTo(long animeId, SeasonLayout layout, int seasonIndex, int episodeIndex)
    {
        var refs = new List<EpisodeRef>();
        // seasonIndex must be in range, or the indexer throws. An episodeIndex past the end just
        // takes the whole season.
        bool specials = layout.Seasons[seasonIndex].IsSpecials;
        if (specials)
        {
            // Saison Spéciaux : juste les épisodes [0..episodeIndex] de cette saison
            refs.AddRange(layout.Seasons[seasonIndex].Episodes.Take(episodeIndex + 1).Select(e => e.Ref));
        }
        else
        {
            for (int i = 0; i < layout.Seasons.Count; i++)
            {
                var s = layout.Seasons[i];
                if (s.IsSpecials) continue;  // Spéciaux exclus
                // Example: seasonIndex 2, episodeIndex 4 marks every episode of regular seasons 0
                // and 1, plus the first five of season 2. Later seasons are untouched.
                if (i < seasonIndex) refs.AddRange(s.Episodes.Select(e => e.Ref));
                else if (i == seasonIndex) refs.AddRange(s.Episodes.Take(episodeIndex + 1).Select(e => e.Ref));
            }
        }
        Repository.SetSeen(animeId, refs, true);
    }
}

// ===================================================================
//  Libellés des statuts (localisés)
// ===================================================================

public static class WatchStatusLabels
{
    /// <summary>
    /// Values not listed fall back to the enum member name.
    /// </summary>
    public static string Label(this WatchStatus s) => s switch
    {
        WatchStatus.AVoir => "À voir",
        WatchStatus.EnCours => "En cours",
        WatchStatus.EnPause => "En pause",
        WatchStatus.Termine => "Terminé",
        WatchStatus.Abandonne => "Abandonné",
        _ => s.ToString()
    };
}
