/*
 * Keeps an anime library in one SQLite file: one anime row per TMDB id, season layouts per mode
 * (season and season_episode rows), seen episodes keyed by TMDB season and episode numbers, and a
 * key/value meta table. The constructor opens the single connection and brings the schema up to
 * date, so every other method assumes the tables exist. Writes that touch several tables run
 * inside one transaction through the Cmd helper. Reads rebuild Anime and SeasonLayout objects, and
 * GetSummaries combines each layout with its seen set through SeasonRules to produce progress text
 * and counts.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace MyAnime.Core.Data;

/// <summary>
/// Couche de données SQLite. Une seule connexion ;
/// toutes les méthodes sont synchrones.
/// </summary>
public sealed class AnimeRepository : IDisposable
{
    private const int SchemaVersion = 3;
    /// <summary>
    /// The one connection that every command in this class is created on; it stays open until
    /// Dispose.
    /// </summary>
    private readonly SqliteConnection _db;

    /// <summary>
    /// ReadWriteCreate creates the file if it is missing. ForeignKeys must be on for the ON DELETE
    /// CASCADE clauses that Delete and UpdateFromTmdb rely on to work.
    /// </summary>
    public AnimeRepository(string path)
    {
        _db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            ForeignKeys = true,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString());
        _db.Open();
        Exec("PRAGMA journal_mode = DELETE;"); // un seul fichier .db, pas de -wal/-shm
        EnsureSchema();
    }

    private void EnsureSchema()
    {
        // A fresh file reports 0, so it falls through and gets the full schema.
        if (Convert.ToInt32(Scalar("PRAGMA user_version;")) >= SchemaVersion)
            return;
        // Every statement uses IF NOT EXISTS, so running this on a partly built database only adds
        // what is missing.
        Exec("""
            CREATE TABLE IF NOT EXISTS anime(
              id INTEGER PRIMARY KEY,
              tmdb_id INTEGER NOT NULL UNIQUE,
              title_fr TEXT, title_fr_custom TEXT, title_en TEXT, title_original TEXT,
              year INTEGER,
              status INTEGER NOT NULL DEFAULT 0,
              rating INTEGER CHECK (rating IS NULL OR rating BETWEEN 1 AND 10),
              comment TEXT,
              season_mode INTEGER NOT NULL DEFAULT 0,
              has_jp_layout INTEGER NOT NULL DEFAULT 0,
              next_episode_date TEXT, next_episode_label TEXT,
              tmdb_status TEXT, poster_path TEXT, poster BLOB,
              added_at TEXT NOT NULL, fetched_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS season(
              id INTEGER PRIMARY KEY,
              anime_id INTEGER NOT NULL REFERENCES anime(id) ON DELETE CASCADE,
              mode INTEGER NOT NULL, ord INTEGER NOT NULL, name TEXT NOT NULL, is_specials INTEGER NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_season_anime ON season(anime_id, mode, ord);
            CREATE TABLE IF NOT EXISTS season_episode(
              season_id INTEGER NOT NULL REFERENCES season(id) ON DELETE CASCADE,
              position INTEGER NOT NULL,
              tmdb_season INTEGER NOT NULL, tmdb_episode INTEGER NOT NULL, air_date TEXT, title TEXT, runtime INTEGER,
              PRIMARY KEY(season_id, position));
            CREATE TABLE IF NOT EXISTS seen(
              anime_id INTEGER NOT NULL REFERENCES anime(id) ON DELETE CASCADE,
              tmdb_season INTEGER NOT NULL, tmdb_episode INTEGER NOT NULL, seen_at TEXT NOT NULL,
              PRIMARY KEY(anime_id, tmdb_season, tmdb_episode));
            CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT);
            """);
        // Migration v1 -> v2 : titre et durée des épisodes (métadonnées TMDB).
        var cols = new HashSet<string>();
        // Column 1 of table_info is the column name. On a database created by the CREATE above,
        // both columns already exist and neither ALTER runs.
        using (var c = Cmd("PRAGMA table_info(season_episode);"))
        using (var r = c.ExecuteReader())
            while (r.Read()) cols.Add(r.GetString(1));
        if (!cols.Contains("title")) Exec("ALTER TABLE season_episode ADD COLUMN title TEXT;");
        if (!cols.Contains("runtime")) Exec("ALTER TABLE season_episode ADD COLUMN runtime INTEGER;");
        // Written last, so a failure in any earlier step leaves the version unchanged and the
        // whole check runs again on the next open.
        Exec($"PRAGMA user_version = {SchemaVersion};");
    }

    // ---------------------------------------------------------------- Mutations

    public long Add(Anime a, SeasonLayout tmdbLayout, SeasonLayout jpLayout)
    {
        // Disposing the transaction without Commit rolls it back. A duplicate tmdb_id (UNIQUE) or
        // an out-of-range rating (CHECK 1–10) throws and leaves no partial anime or season rows.
        using var tx = _db.BeginTransaction();
        using (var cmd = Cmd("""
            INSERT INTO anime(tmdb_id, title_fr, title_fr_custom, title_en, title_original, year, status, rating, comment,
              season_mode, has_jp_layout, next_episode_date, next_episode_label, tmdb_status, poster_path, poster, added_at, fetched_at)
            VALUES($tmdb, $fr, $frc, $en, $orig, $year, $status, $rating, $comment,
              $mode, $hasjp, $nextd, $nextl, $tstatus, $ppath, $poster, $added, $fetched);
            """, tx))
        {
            BindAnime(cmd, a);
            cmd.ExecuteNonQuery();
        }
        // last_insert_rowid is per connection, so it returns the id just inserted. It is also
        // written back into the caller's Anime object.
        a.Id = Convert.ToInt64(Scalar("SELECT last_insert_rowid();", tx));
        // The season rows need the new anime id, so they can only be written after the insert.
        WriteLayouts(a.Id, tmdbLayout, jpLayout, tx);
        tx.Commit();
        return a.Id;
    }

    /// <summary>Rafraîchit les données TMDB d'une fiche (saisons, affiches). Les champs personnels sont préservés.</summary>
    public void UpdateFromTmdb(long id, Anime fresh, SeasonLayout tmdbLayout, SeasonLayout jpLayout)
    {
        using var tx = _db.BeginTransaction();
        // Personal fields (status, rating, comment, title_fr_custom) and added_at are left out of
        // the SET list, so a refresh keeps them. COALESCE keeps the stored poster when the fresh
        // one is null. When the new data has no Japanese layout, season_mode is forced to 1;
        // otherwise the user's choice stays.
        using (var cmd = Cmd("""
            UPDATE anime SET title_fr=$fr, title_en=$en, title_original=$orig, year=$year,
              has_jp_layout=$hasjp, season_mode = CASE WHEN $hasjp = 0 THEN 1 ELSE season_mode END,
              next_episode_date=$nextd, next_episode_label=$nextl, tmdb_status=$tstatus,
              poster_path=$ppath, poster=COALESCE($poster, poster), fetched_at=$fetched
            WHERE id=$id;
            """, tx))
        {
            BindAnime(cmd, fresh);
            // BindAnime does not bind $id, so it is added separately.
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        // Cascades to season_episode only. Seen rows reference the anime, not a season, so watch
        // history survives the layouts being rewritten.
        using (var del = Cmd("DELETE FROM season WHERE anime_id=$id;", tx))
        {
            del.Parameters.AddWithValue("$id", id);
            del.ExecuteNonQuery();
        }
        WriteLayouts(id, tmdbLayout, jpLayout, tx);
        tx.Commit();
    }

    public void UpdateUserFields(long id, WatchStatus status, int? rating, string? comment, string? customTitle, SeasonMode mode)
    {
        // Same rule as UpdateFromTmdb: without a Japanese layout the requested mode is ignored and
        // season_mode becomes 1.
        using var cmd = Cmd("""
            UPDATE anime SET status=$s, rating=$r, comment=$c, title_fr_custom=$t,
              season_mode = CASE WHEN has_jp_layout = 0 THEN 1 ELSE $m END
            WHERE id=$id;
            """);
        cmd.Parameters.AddWithValue("$s", (int)status);
        // A rating outside 1–10 breaks the table's CHECK constraint and makes ExecuteNonQuery
        // throw.
        cmd.Parameters.AddWithValue("$r", (object?)rating ?? DBNull.Value);
        // Blank or whitespace-only text is stored as NULL; other text is trimmed first.
        cmd.Parameters.AddWithValue("$c", NullIfBlank(comment));
        cmd.Parameters.AddWithValue("$t", NullIfBlank(customTitle));
        cmd.Parameters.AddWithValue("$m", (int)mode);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void SetSeen(long animeId, IEnumerable<EpisodeRef> refs, bool seen)
    {
        using var tx = _db.BeginTransaction();
        // Computed once, so every episode marked in one call gets the same seen_at.
        var now = Iso(DateTime.UtcNow);
        foreach (var e in refs)
        {
            // INSERT OR IGNORE keeps the original seen_at for an episode that is already marked.
            // Deleting an episode that was never marked changes nothing. An empty refs just
            // commits an empty transaction.
            using var cmd = seen
                ? Cmd("INSERT OR IGNORE INTO seen(anime_id, tmdb_season, tmdb_episode, seen_at) VALUES($a,$s,$e,$t);", tx)
                : Cmd("DELETE FROM seen WHERE anime_id=$a AND tmdb_season=$s AND tmdb_episode=$e;", tx);
            cmd.Parameters.AddWithValue("$a", animeId);
            cmd.Parameters.AddWithValue("$s", e.TmdbSeason);
            cmd.Parameters.AddWithValue("$e", e.TmdbEpisode);
            if (seen) cmd.Parameters.AddWithValue("$t", now);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// The anime's seasons, their episodes and its seen rows go with it through ON DELETE CASCADE.
    /// An unknown id deletes nothing and does not throw.
    /// </summary>
    public void Delete(long id)
    {
        using var cmd = Cmd("DELETE FROM anime WHERE id=$id;");
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    // ------------------------------------------------------------------ Lecture

    public bool ContainsTmdb(int tmdbId)
    {
        using var cmd = Cmd("SELECT 1 FROM anime WHERE tmdb_id=$t;");
        cmd.Parameters.AddWithValue("$t", tmdbId);
        // ExecuteScalar returns null when no row matches.
        return cmd.ExecuteScalar() is not null;
    }
    public IReadOnlySet<int> AllTmdbIds()
    {
        var set = new HashSet<int>();
        using var cmd = Cmd("SELECT tmdb_id FROM anime;");
        using var r = cmd.ExecuteReader();
        while (r.Read()) set.Add(r.GetInt32(0));
        return set;
    }

    public Anime? Get(long id)
    {
        using var cmd = Cmd("SELECT * FROM anime WHERE id=$id;");
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadAnime(r) : null;
    }

    public IReadOnlyList<Anime> GetAll(bool withPosters)
    {
        var list = new List<Anime>();
        // Without posters the blob column is replaced by NULL AS poster. The column name stays
        // present for ReadAnime, which looks columns up by name.
        var cols = withPosters ? "*" : "id, tmdb_id, title_fr, title_fr_custom, title_en, title_original, year, status, rating, comment, season_mode, has_jp_layout, next_episode_date, next_episode_label, tmdb_status, poster_path, NULL AS poster, added_at, fetched_at";
        using var cmd = Cmd($"SELECT {cols} FROM anime;");
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadAnime(r));
        return list;
    }

    public string? GetMeta(string key)
    {
        using var cmd = Cmd("SELECT value FROM meta WHERE key=$k;");
        cmd.Parameters.AddWithValue("$k", key);
        // Returns null both for a missing key and for a stored NULL value.
        return cmd.ExecuteScalar() as string;
    }

    public void SetMeta(string key, string value)
    {
        // Upsert: a new key is inserted and an existing key has its value replaced.
        using var cmd = Cmd("INSERT INTO meta(key, value) VALUES($k, $v) ON CONFLICT(key) DO UPDATE SET value=excluded.value;");
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// When both layouts exist, the Japanese one is returned after SeasonRules.WithMissingSpecials
    /// has taken input from the TMDB one. Otherwise whichever exists is returned, or null when
    /// neither does. The anime's stored season_mode is not consulted here.
    /// </summary>
    public SeasonLayout? GetDisplayLayout(long animeId)
    {
        var tmdb = GetLayout(animeId, SeasonMode.Tmdb);
        var jp = GetLayout(animeId, SeasonMode.Japonais);
        if (jp != null && tmdb != null)
            return SeasonRules.WithMissingSpecials(jp, tmdb);
        return jp ?? tmdb;
    }

    public SeasonLayout? GetLayout(long animeId, SeasonMode mode)
    {
        var seasonRows = new List<(long Id, int Ord, string Name, bool Specials)>();
        using (var cmd = Cmd("SELECT id, ord, name, is_specials FROM season WHERE anime_id=$a AND mode=$m ORDER BY ord;"))
        {
            cmd.Parameters.AddWithValue("$a", animeId);
            cmd.Parameters.AddWithValue("$m", (int)mode);
            using var r = cmd.ExecuteReader();
            while (r.Read()) seasonRows.Add((r.GetInt64(0), r.GetInt32(1), r.GetString(2), r.GetInt32(3) == 1));
        }
        // Null means no seasons were ever written for this mode, as when WriteLayouts got a null
        // Japanese layout.
        if (seasonRows.Count == 0) return null;

        var seasons = new List<SeasonDef>();
        foreach (var s in seasonRows)
        {
            var eps = new List<EpisodeInfo>();
            // One query per season, run in the stored episode position order.
            using var cmd = Cmd("SELECT tmdb_season, tmdb_episode, air_date, title, runtime FROM season_episode WHERE season_id=$s ORDER BY position;");
            cmd.Parameters.AddWithValue("$s", s.Id);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                eps.Add(new EpisodeInfo(new EpisodeRef(r.GetInt32(0), r.GetInt32(1)),
                    r.IsDBNull(2) ? null : DateOnly.Parse(r.GetString(2), CultureInfo.InvariantCulture),
                    r.IsDBNull(3) ? null : r.GetString(3),
                    r.IsDBNull(4) ? null : r.GetInt32(4)));
            seasons.Add(new SeasonDef(s.Ord, s.Name, s.Specials, eps));
        }
        // The rows as stored are passed through SeasonRules.MergeParts before being returned.
        return SeasonRules.MergeParts(new SeasonLayout(mode, seasons));
    }

    public IReadOnlySet<EpisodeRef> GetSeen(long animeId)
    {
        var set = new HashSet<EpisodeRef>();
        using var cmd = Cmd("SELECT tmdb_season, tmdb_episode FROM seen WHERE anime_id=$a;");
        cmd.Parameters.AddWithValue("$a", animeId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) set.Add(new EpisodeRef(r.GetInt32(0), r.GetInt32(1)));
        return set;
    }

    public IReadOnlyList<AnimeSummary> GetSummaries()
    {
        var list = new List<AnimeSummary>();
        // Posters are loaded because each summary carries the poster bytes. Each anime then costs
        // extra queries for its layout and its seen set.
        foreach (var a in GetAll(withPosters: true))
        {
            var layout = GetDisplayLayout(a.Id);
            var seen = GetSeen(a.Id);
            // An anime with no stored layout gets the text "Aucun épisode" with 0 watched out of
            // 0.
            var (progress, watched, total) = layout != null
                ? SeasonRules.Progress(layout, seen)
                : ("Aucun épisode", 0, 0);
            // Specials seasons are excluded from the count; no layout gives 0.
            var seasonCount = layout?.Seasons.Count(s => !s.IsSpecials) ?? 0;
            list.Add(new AnimeSummary(a.Id, a.DisplayTitle, OtherTitles(a), a.Year, a.Status, seasonCount,
                progress, watched, total, a.NextEpisodeLabel, a.Poster));
        }
        // Sorting happens after all summaries are built, using SortKey and
        // TitleRules.SortComparer.
        return list.OrderBy(s => s.SortKey, TitleRules.SortComparer).ToList();
    }

    /// <summary>Titres alternatifs : titres distincts du titre affiché.</summary>
    public static string OtherTitles(Anime a)
    {
        // Candidates are taken original title first, then English. Example: display title
        // "Naruto", original "NARUTO ", English "Naruto Shippuden". The trimmed original matches
        // the display title ignoring case and is skipped, so the result is "Naruto Shippuden".
        // With no candidates left, the result is an empty string.
        var parts = new List<string>();
        string[] candidates = [a.TitleOriginal, a.TitleEn];
        foreach (var c in candidates)
            if (!string.IsNullOrWhiteSpace(c) && !string.Equals(c.Trim(), a.DisplayTitle, StringComparison.OrdinalIgnoreCase)
                && !parts.Any(p => string.Equals(p, c.Trim(), StringComparison.OrdinalIgnoreCase)))
                parts.Add(c.Trim());
        return string.Join(" · ", parts);
    }

    // ---------------------------------------------------------------- Internes

    private void WriteLayouts(long animeId, SeasonLayout tmdb, SeasonLayout? jp, SqliteTransaction tx)
    {
        // The TMDB layout is always written; the Japanese one only when it is not null.
        var layouts = jp == null ? new[] { tmdb } : new[] { tmdb, jp };
        foreach (var layout in layouts)
        {
            // The stored ord counts 1, 2, 3… in list order for each layout. The SeasonDef's own
            // Ord is not written, so after a reload GetLayout hands back these sequential values.
            int ord = 0;
            foreach (var s in layout.Seasons)
            {
                ord++;
                using var cmd = Cmd("INSERT INTO season(anime_id, mode, ord, name, is_specials) VALUES($a,$m,$o,$n,$sp);", tx);
                cmd.Parameters.AddWithValue("$a", animeId);
                cmd.Parameters.AddWithValue("$m", (int)layout.Mode);
                cmd.Parameters.AddWithValue("$o", ord);
                cmd.Parameters.AddWithValue("$n", s.Name);
                cmd.Parameters.AddWithValue("$sp", s.IsSpecials ? 1 : 0);
                cmd.ExecuteNonQuery();
                // Each season's new row id becomes the season_id of its episode rows, so the
                // episodes can only be inserted after their season.
                var sid = Convert.ToInt64(Scalar("SELECT last_insert_rowid();", tx));
                // Positions restart at 1 for each season and preserve the episode order. Together
                // with season_id they form the primary key.
                int pos = 0;
                foreach (var e in s.Episodes)
                {
                    pos++;
                    using var ec = Cmd("INSERT INTO season_episode(season_id, position, tmdb_season, tmdb_episode, air_date, title, runtime) VALUES($s,$p,$ts,$te,$d,$ti,$rt);", tx);
                    ec.Parameters.AddWithValue("$s", sid);
                    ec.Parameters.AddWithValue("$p", pos);
                    ec.Parameters.AddWithValue("$ts", e.Ref.TmdbSeason);
                    ec.Parameters.AddWithValue("$te", e.Ref.TmdbEpisode);
                    ec.Parameters.AddWithValue("$d", e.AirDate is { } d ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : DBNull.Value);
                    ec.Parameters.AddWithValue("$ti", e.Title ?? (object)DBNull.Value);
                    ec.Parameters.AddWithValue("$rt", (object?)e.Runtime ?? DBNull.Value);
                    ec.ExecuteNonQuery();
                }
            }
        }
    }

    /// <summary>
    /// Binds every anime column parameter, with nulls mapped to DBNull. UpdateFromTmdb's SQL does
    /// not use all of them.
    /// </summary>
    private static void BindAnime(SqliteCommand cmd, Anime a)
    {
        cmd.Parameters.AddWithValue("$tmdb", a.TmdbId);
        cmd.Parameters.AddWithValue("$fr", a.TitleFr ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$frc", a.TitleFrCustom ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$en", a.TitleEn ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$orig", a.TitleOriginal ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$year", (object?)a.Year ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$status", (int)a.Status);
        cmd.Parameters.AddWithValue("$rating", (object?)a.Rating ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$comment", a.Comment ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$mode", (int)a.SeasonMode);
        cmd.Parameters.AddWithValue("$hasjp", a.HasJapaneseLayout ? 1 : 0);
        cmd.Parameters.AddWithValue("$nextd", a.NextEpisodeDate is { } d ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : DBNull.Value);
        cmd.Parameters.AddWithValue("$nextl", a.NextEpisodeLabel ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$tstatus", a.TmdbStatus ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$ppath", a.PosterPath ?? (object)DBNull.Value);
        // The parameter is typed as Blob explicitly instead of being inferred from the value.
        cmd.Parameters.Add("$poster", SqliteType.Blob).Value = (object?)a.Poster ?? DBNull.Value;
        // Both timestamps pass through Iso, so they are stored as UTC round-trip strings.
        cmd.Parameters.AddWithValue("$added", Iso(a.AddedAt));
        cmd.Parameters.AddWithValue("$fetched", Iso(a.FetchedAt));
    }

    /// <summary>
    /// Columns are looked up by name, so this works both for SELECT * and for GetAll's explicit
    /// column list, whatever their order.
    /// </summary>
    private static Anime ReadAnime(SqliteDataReader r)
    {
        // These local helpers map a SQL NULL to a C# null. Status and season_mode fall back to 0
        // when null.
        int Ord(string c) => r.GetOrdinal(c);
        string? S(string c) => r.IsDBNull(Ord(c)) ? null : r.GetString(Ord(c));
        int? I(string c) => r.IsDBNull(Ord(c)) ? null : r.GetInt32(Ord(c));
        return new Anime
        {
            Id = r.GetInt64(Ord("id")),
            TmdbId = r.GetInt32(Ord("tmdb_id")),
            TitleFr = S("title_fr"),
            TitleFrCustom = S("title_fr_custom"),
            TitleEn = S("title_en"),
            TitleOriginal = S("title_original"),
            Year = I("year"),
            Status = (WatchStatus)(I("status") ?? 0),
            Rating = I("rating"),
            Comment = S("comment"),
            SeasonMode = (SeasonMode)(I("season_mode") ?? 0),
            HasJapaneseLayout = I("has_jp_layout") == 1,
            NextEpisodeDate = S("next_episode_date") is { } nd ? DateOnly.Parse(nd, CultureInfo.InvariantCulture) : null,
            NextEpisodeLabel = S("next_episode_label"),
            TmdbStatus = S("tmdb_status"),
            PosterPath = S("poster_path"),
            Poster = r.IsDBNull(Ord("poster")) ? null : (byte[])r.GetValue(Ord("poster")),
            AddedAt = DateTime.Parse(S("added_at")!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            FetchedAt = DateTime.Parse(S("fetched_at")!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        };
    }

    /// <summary>
    /// Returns object so that DBNull and a trimmed string can both go straight into AddWithValue.
    /// </summary>
    private static object NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? DBNull.Value : s.Trim();
    /// <summary>
    /// Converts to UTC before formatting with "o". DateTime.Parse with RoundtripKind in ReadAnime
    /// reads the value back as a UTC DateTime.
    /// </summary>
    private static string Iso(DateTime d) => d.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// Commands made while a transaction is open must carry it, or Microsoft.Data.Sqlite throws on
    /// execute. Callers inside a transaction therefore pass tx.
    /// </summary>
    private SqliteCommand Cmd(string sql, SqliteTransaction? tx = null)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        return cmd;
    }
    /// <summary>
    /// Takes no transaction, so it is only used where none is open: in the constructor and in
    /// EnsureSchema.
    /// </summary>
    private void Exec(string sql)
    {
        using var cmd = Cmd(sql);
        cmd.ExecuteNonQuery();
    }
    private object? Scalar(string sql, SqliteTransaction? tx = null)
    {
        using var cmd = Cmd(sql, tx);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// Closes the single connection; the repository cannot be used afterwards.
    /// </summary>
    public void Dispose() => _db.Dispose();
}
