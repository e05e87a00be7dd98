/*
 * Immutable records for a Done-of-Total progress count and per-title new-episode changes.
 */
namespace MyAnime.Core;

public sealed record UpdateProgress(int Done, int Total, string Current);

public sealed record UpdateChange(string Title, int NewEpisodes, string NextEpisode);
