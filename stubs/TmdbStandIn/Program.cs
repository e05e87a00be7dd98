// Stand-in for TMDB (its v3 API under 3/ and its image host under t/p/w185/ and t/p/w342/), for
// tests and local runs, since TMDB cannot be reached here. It serves the shows of its data file
// (tmdb-data.json, or the file named by --data), read again at each request, in TMDB's snake_case
// shapes with only the fields MyAnime's TmdbClient reads. Episodes are numbered by their place in
// their season.
using System.Globalization;
using System.Text;
using System.Text.Json;

TmdbStandIn.Create(args).Run();

public static class TmdbStandIn
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var dataFile = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "tmdb-data.json");
        Data Load() => JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFile), Json)!;

        // Every 3/ route wants a key the data file accepts: api_key in the query, or a Bearer token.
        app.Use(async (ctx, next) =>
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            var key = auth.StartsWith("Bearer ") ? auth["Bearer ".Length..] : ctx.Request.Query["api_key"].ToString();
            if (ctx.Request.Path.StartsWithSegments("/3") && !Load().Keys.Contains(key))
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await ctx.Response.WriteAsJsonAsync(new { Success = false, StatusMessage = "Invalid API key: You must be granted a valid key." });
                return;
            }
            await next();
        });

        app.MapGet("/3/authentication", () => new { Success = true });

        app.MapGet("/3/search/tv", (string query) => new
        {
            Results = Load().Shows
                .Where(s => Fold(s.Name).Contains(Fold(query)) || Fold(s.OriginalName).Contains(Fold(query)))
                .Select(s => new { s.Id, s.Name, s.OriginalName, s.FirstAirDate, s.PosterPath, s.OriginCountry, s.GenreIds }),
        });

        app.MapGet("/3/tv/{id:int}", (int id, string? append_to_response) =>
        {
            if (Load().Shows.Find(s => s.Id == id) is not { } s) return NotFound();
            var append = (append_to_response ?? "").Split(',');
            return Results.Json(new
            {
                s.Id, s.Name, s.OriginalName, s.FirstAirDate, s.Status, s.PosterPath, s.NextEpisodeToAir,
                Seasons = s.Seasons.Select(x => new { x.SeasonNumber, x.Name, EpisodeCount = x.Episodes.Count }),
                // "fr-FR" becomes { iso_639_1: "fr", iso_3166_1: "FR" }.
                Translations = append.Contains("translations")
                    ? new { Translations = s.Translations.Select(t => new Dictionary<string, object>
                        { ["iso_639_1"] = t.Key.Split('-')[0], ["iso_3166_1"] = t.Key.Split('-')[^1], ["data"] = new { Name = t.Value } }) }
                    : null,
                EpisodeGroups = append.Contains("episode_groups") ? GroupList(s) : null,
            });
        });

        app.MapGet("/3/tv/{id:int}/season/{number:int}", (int id, int number, string? language) =>
        {
            if (Load().Shows.Find(s => s.Id == id)?.Seasons.Find(x => x.SeasonNumber == number) is not { } season) return NotFound();
            // TMDB answers a missing French title with "Épisode N".
            var french = language?.StartsWith("fr") ?? false;
            return Results.Json(new
            {
                SeasonNumber = number,
                Episodes = season.Episodes.Select((e, i) => new
                {
                    SeasonNumber = number, EpisodeNumber = i + 1, e.AirDate, e.Runtime,
                    Name = french ? e.Fr ?? $"Épisode {i + 1}" : e.En,
                }),
            });
        });

        app.MapGet("/3/tv/{id:int}/keywords", (int id) =>
            Load().Shows.Find(s => s.Id == id) is { } s ? Results.Json(new { s.Id, Results = s.Keywords }) : NotFound());

        app.MapGet("/3/tv/{id:int}/episode_groups", (int id) =>
            Load().Shows.Find(s => s.Id == id) is { } s ? Results.Json(GroupList(s)) : NotFound());

        app.MapGet("/3/tv/episode_group/{groupId}", (string groupId) =>
        {
            var shows = Load().Shows;
            if (shows.SelectMany(s => s.EpisodeGroups.Select(g => (Show: s, Group: g))).FirstOrDefault(x => x.Group.Id == groupId) is not ({ } show, { } group))
                return NotFound();
            return Results.Json(new
            {
                group.Id, group.Name,
                Groups = group.Groups.Select(p => new
                {
                    p.Name, p.Order,
                    Episodes = p.Episodes.Select(r => new
                    {
                        SeasonNumber = r[0], EpisodeNumber = r[1],
                        show.Seasons.Find(x => x.SeasonNumber == r[0])?.Episodes.ElementAtOrDefault(r[1] - 1)?.AirDate,
                    }),
                }),
            });
        });

        // The image host takes no key; search thumbnails (w185) and covers (w342) get the same file.
        app.MapGet("/t/p/{size:regex(^w(185|342)$)}/{file}", (string file) =>
        {
            var path = Path.Combine(AppContext.BaseDirectory, "posters", Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
        });

        return app;
    }

    private static IResult NotFound() =>
        Results.Json(new { Success = false, StatusMessage = "The resource you requested could not be found." }, statusCode: 404);

    private static object GroupList(Show s) =>
        new { Results = s.EpisodeGroups.Select(g => new { g.Id, g.Name, g.Type, GroupCount = g.Groups.Count }) };

    /// <summary>Search ignores case and accents, as TMDB's does.</summary>
    private static string Fold(string? text) => string.Concat((text ?? "").Normalize(NormalizationForm.FormD)
        .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)).ToLowerInvariant();

    private sealed record Data(List<string> Keys, List<Show> Shows);

    private sealed record Show(int Id, string Name, string OriginalName, string? FirstAirDate, string? Status, string? PosterPath,
        List<string> OriginCountry, List<int> GenreIds, List<Keyword> Keywords, Dictionary<string, string> Translations,
        NextEpisode? NextEpisodeToAir, List<Season> Seasons, List<EpisodeGroup> EpisodeGroups);

    private sealed record Keyword(int Id, string Name);

    private sealed record NextEpisode(string AirDate, int SeasonNumber, int EpisodeNumber);

    private sealed record Season(int SeasonNumber, string Name, List<Episode> Episodes);

    /// <summary>Fr and En are the episode's titles in those languages, when TMDB has them.</summary>
    private sealed record Episode(string? AirDate, string? Fr, string? En, int? Runtime);

    /// <summary>Each part lists its episodes as [season, episode] pairs.</summary>
    private sealed record EpisodeGroup(string Id, string Name, int Type, List<Part> Groups);

    private sealed record Part(string Name, int Order, List<int[]> Episodes);
}
