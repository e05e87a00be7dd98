/*
 * Immutable record of one match's id, titles, year (null when unknown), poster path and owned
 * flag.
 */
namespace MyAnime.Core;

public sealed record OnlineResult(int TmdbId, string Title, string OriginalTitle, int? Year, string PosterPath, bool Owned);
