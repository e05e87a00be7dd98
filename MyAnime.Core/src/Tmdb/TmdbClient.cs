using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MyAnime.Core.Tmdb;

/// <summary>
/// The bits of TMDB we use: search, a show's seasons + keywords, and a season's
/// episodes with their <em>French</em> titles (fallback: English).
///
/// Two key shapes are accepted and told apart by shape, not by guessing: the API key
/// (32 hex chars) goes in the <c>api_key</c> query string, a read-access token (the
/// long "eyJ…") goes in the <c>Authorization: Bearer</c> header.
/// </summary>
public sealed class TmdbClient : IDisposable
{
    // MYANIME_TMDB_URL (for example http://127.0.0.1:5055/) points a new client at a TMDB stand-in.
    private readonly string _apiBase = (Environment.GetEnvironmentVariable("MYANIME_TMDB_URL") ?? "https://api.themoviedb.org/") + "3/";
    private readonly string _imageBase = (Environment.GetEnvironmentVariable("MYANIME_TMDB_URL") ?? "https://image.tmdb.org/") + "t/p/w342";
    private const string Lang = "fr-FR";

    /// <summary>
    /// The snake-case policy maps PosterPath to poster_path, so the DTOs only need explicit names
    /// where TMDB's field names differ from the property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _http;
    private readonly string _apiKey;
    private readonly bool _isToken;
    private readonly bool _ownsHttp;

    public TmdbClient(string apiKey, HttpClient? http = null)
    {
        // Detect trims on its own, so a key pasted with surrounding spaces is accepted. The stored
        // value is trimmed the same way so it matches what was tested.
        var kind = TmdbKeys.Detect(apiKey) ?? throw new ArgumentException(
            "Ce texte ne ressemble pas à une clé TMDB.", nameof(apiKey));

        _apiKey = apiKey.Trim();
        _isToken = kind == TmdbKeyKind.ReadAccessToken;
        // Only an HttpClient created here is disposed. A caller-supplied one stays the caller's.
        _ownsHttp = http is null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // This goes on the client's default headers, so it also applies to a caller-supplied
        // HttpClient.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MyAnime/0.1");
    }

    /// <summary>True when the key is accepted by TMDB.</summary>
    public async Task<bool> CheckKeyAsync(CancellationToken ct = default)
    {
        try
        {
            var result = await GetAsync<TmdbAuthResult>("authentication", ct).ConfigureAwait(false);
            return result.Success;
        }
        catch (TmdbKeyRejectedException)
        {
            // Only a 401 maps to false. Other statuses and network errors still propagate as
            // exceptions.
            return false;
        }
    }

    public Task<TmdbSearchResponse> SearchTvAsync(string query, CancellationToken ct = default)
        => GetAsync<TmdbSearchResponse>(
            $"search/tv?query={Uri.EscapeDataString(query)}&include_adult=false&language={Lang}", ct);

    public Task<TmdbTvDetails> GetTvAsync(int id, CancellationToken ct = default)
        => GetAsync<TmdbTvDetails>(
            $"tv/{id}?language={Lang}&append_to_response=translations,episode_groups", ct);

    public Task<TmdbSeason> GetSeasonAsync(int id, int season, CancellationToken ct = default, string language = Lang)
        => GetAsync<TmdbSeason>($"tv/{id}/season/{season}?language={language}", ct);

    /// <summary>The keywords TMDB attached to a show. 210024 is the "anime" one.</summary>
    public Task<TmdbKeywordList> GetKeywordsAsync(int id, CancellationToken ct = default)
        => GetAsync<TmdbKeywordList>($"tv/{id}/keywords", ct);

    /// <summary>Lists the alternative episode groupings TMDB knows for a show.</summary>
    public Task<TmdbEpisodeGroupList> GetEpisodeGroupsAsync(int id, CancellationToken ct = default)
        => GetAsync<TmdbEpisodeGroupList>($"tv/{id}/episode_groups", ct);

    /// <summary>A grouping with its full episode list per part.</summary>
    public Task<TmdbEpisodeGroupDetails> GetEpisodeGroupAsync(string groupId, CancellationToken ct = default)
        => GetAsync<TmdbEpisodeGroupDetails>(
            $"tv/episode_group/{Uri.EscapeDataString(groupId)}?language={Lang}", ct);

    /// <summary>The poster picture, or null when the show has none.</summary>
    public async Task<byte[]?> GetPosterAsync(string? posterPath, CancellationToken ct = default)
    {
        // No request is made for a null or blank path.
        if (string.IsNullOrWhiteSpace(posterPath)) return null;

        // The image host takes neither api_key nor the Bearer header. A failed status returns null
        // instead of throwing, so a missing poster never fails an import.
        using var resp = await _http.GetAsync(_imageBase + posterPath, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    private async Task<T> GetAsync<T>(string relative, CancellationToken ct)
    {
        // api_key travels in the query string, the token travels in the header.
        var separator = relative.Contains('?') ? '&' : '?';
        // For example, "tv/5?language=fr-FR" becomes "…tv/5?language=fr-FR&api_key=…", and
        // "tv/5/keywords" becomes "…tv/5/keywords?api_key=…".
        var url = _isToken
            ? _apiBase + relative
            : $"{_apiBase}{relative}{separator}api_key={_apiKey}";

        var attempt = 0;
        while (true)
        {
            // The message is rebuilt on every pass because an HttpRequestMessage cannot be sent
            // twice.
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (_isToken) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);

            // At most 3 retries, so 4 sends in all. A fourth 429 falls through to the non-success
            // throw below.
            if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests && attempt < 3)
            {
                // Only a Retry-After in seconds yields Delta. The date form, or no header at all,
                // waits 2 s.
                var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
                await Task.Delay(wait, ct).ConfigureAwait(false);
                attempt++;
                continue;
            }

            // This is checked before the generic failure so callers can tell a rejected key apart.
            // CheckKeyAsync depends on it.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new TmdbKeyRejectedException();

            // Only the path before '?' goes into the message, so neither the query nor api_key
            // appears in it.
            if (!resp.IsSuccessStatusCode)
                throw new TmdbException($"TMDB a répondu {(int)resp.StatusCode} pour {relative.Split('?')[0]}.");

            // A literal JSON null body deserializes to null and is reported as an empty response.
            return await resp.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)
                   ?? throw new TmdbException("Réponse TMDB vide.");
        }
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }
}

public class TmdbException : Exception
{
    public TmdbException(string message) : base(message) { }
}

/// <summary>
/// It derives from TmdbException, so a catch of TmdbException also catches key rejections.
/// </summary>
public sealed class TmdbKeyRejectedException()
    : TmdbException("Clé TMDB refusée par TMDB. Vérifie-la dans les Réglages.");

public enum TmdbKeyKind { ApiKey, ReadAccessToken }

/// <summary>
/// Turns what the user pasted into one of the two key shapes TMDB understands.
/// </summary>
public static class TmdbKeys
{
    public static TmdbKeyKind? Detect(string? text)
    {
        // Null or blank text becomes "", which matches neither shape and yields null.
        var t = text?.Trim() ?? "";

        // API key (v3 auth): 32 hex characters.
        if (t.Length == 32 && t.All(Uri.IsHexDigit)) return TmdbKeyKind.ApiKey;

        // Read access token (v4 auth): a JWT, three dot-separated chunks starting "eyJ".
        if (t.Length > 60 && t.StartsWith("eyJ", StringComparison.Ordinal)
            && t.Count(c => c == '.') == 2
            && t.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
            return TmdbKeyKind.ReadAccessToken;

        return null;
    }

    /// <summary>What the settings screen shows once the key is saved.</summary>
    public static string Hint(string key)
    {
        var t = key.Trim();
        // This needs at least four characters after trimming, which both detected shapes have.
        // Shorter text throws.
        return "…" + t[^4..];
    }
}

public sealed class TmdbAuthResult { public bool Success { get; set; } }

// ---------------------------------------------------------------------------
// DTOs — shapes taken from the TMDB API, only the fields we actually read.
// ---------------------------------------------------------------------------

public sealed class TmdbSearchResponse
{
    /// <summary>
    /// Lists default to empty, so a field absent from the JSON reads as [] rather than null. The
    /// same holds for the other DTOs.
    /// </summary>
    public List<TmdbSearchResult> Results { get; set; } = [];
}

public sealed class TmdbSearchResult
{
    /// <summary>The TMDB keyword id for "anime". Keywords are how TMDB itself calls a show an anime.</summary>
    public const int AnimeKeywordId = 210024;

    public int Id { get; set; }
    public string? Name { get; set; }
    public string? OriginalName { get; set; }
    public string? FirstAirDate { get; set; }
    public string? PosterPath { get; set; }
    public List<string> OriginCountry { get; set; } = [];
    public List<int> GenreIds { get; set; } = [];

    /// <summary>
    /// Null when the date is missing or not in yyyy-MM-dd form.
    /// </summary>
    public int? Year => TmdbDates.Year(FirstAirDate);
    public bool IsAnimation => GenreIds.Contains(16);
    public bool IsJapanese => OriginCountry.Contains("JP");

    /// <summary>
    /// Or-logic so an OAV whose animation genre is missing still passes on its keyword.
    /// </summary>
    public bool IsAnime(IReadOnlyCollection<int>? keywordIds)
        => IsAnimation || (keywordIds?.Contains(AnimeKeywordId) ?? false);
}

public sealed class TmdbTvDetails
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? OriginalName { get; set; }
    public string? FirstAirDate { get; set; }
    public string? Status { get; set; }
    public string? PosterPath { get; set; }
    public List<TmdbSeasonSummary> Seasons { get; set; } = [];

    public TmdbNextEpisode? NextEpisodeToAir { get; set; }
    /// <summary>
    /// Filled only because GetTvAsync asks for it through append_to_response. The same applies to
    /// EpisodeGroups.
    /// </summary>
    public TmdbTranslations? Translations { get; set; }

    /// <summary>Alternative groupings TMDB knows for this show, when the caller asked for them.</summary>
    public TmdbEpisodeGroupList? EpisodeGroups { get; set; }
}

public sealed class TmdbSeasonSummary
{
    public int SeasonNumber { get; set; }
    public string? Name { get; set; }

    public int EpisodeCount { get; set; }
}

/// <summary>Mirrors TMDB's <c>next_episode_to_air</c>: just enough to order it and show it.</summary>
public sealed class TmdbNextEpisode
{
    public string? AirDate { get; set; }
    public int SeasonNumber { get; set; }
    public int EpisodeNumber { get; set; }
}

public sealed class TmdbTranslations
{
    public List<TmdbTranslation> Translations { get; set; } = [];
}

public sealed class TmdbTranslation
{
    /// <summary>
    /// Explicit names are needed here because the snake-case policy would look for "language" and
    /// "country".
    /// </summary>
    [JsonPropertyName("iso_639_1")] public string? Language { get; set; }
    [JsonPropertyName("iso_3166_1")] public string? Country { get; set; }
    public TmdbTranslationData? Data { get; set; }
}

public sealed class TmdbTranslationData
{
    public string? Name { get; set; }
}

public sealed class TmdbKeywordList
{
    public List<TmdbKeyword> Results { get; set; } = [];
}

public sealed class TmdbKeyword
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public sealed class TmdbSeason
{
    public int SeasonNumber { get; set; }
    public List<TmdbEpisode> Episodes { get; set; } = [];
}

public sealed class TmdbEpisode
{
    public int SeasonNumber { get; set; }
    public int EpisodeNumber { get; set; }
    public string? AirDate { get; set; }

    /// <summary>The title in the locale requested.</summary>
    public string? Name { get; set; }

    public int? Runtime { get; set; }
}

public sealed class TmdbEpisodeGroupList
{
    public List<TmdbEpisodeGroupSummary> Results { get; set; } = [];
}

public sealed class TmdbEpisodeGroupSummary
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public int Type { get; set; }
    public int GroupCount { get; set; }
}

public sealed class TmdbEpisodeGroupDetails
{
    public string? Name { get; set; }
    public string Id { get; set; } = "";
    public List<TmdbEpisodeGroupPart> Groups { get; set; } = [];
}

public sealed class TmdbEpisodeGroupPart
{
    public string? Name { get; set; }
    public int Order { get; set; }
    public List<TmdbEpisode> Episodes { get; set; } = [];
}

public static class TmdbDates
{
    /// <summary>
    /// Exact format only, so null, "" or a bare "2019" give null.
    /// </summary>
    public static DateOnly? Parse(string? s)
        => DateOnly.TryParseExact(s, "yyyy-MM-dd", out var d) ? d : null;

    public static int? Year(string? s) => Parse(s)?.Year;
}
