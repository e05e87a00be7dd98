/*
 * Identifies one episode by its TMDB season and episode numbers; being a record struct, two refs
 * with the same numbers compare equal.
 */
namespace MyAnime.Core;

public readonly record struct EpisodeRef(int TmdbSeason, int TmdbEpisode);
