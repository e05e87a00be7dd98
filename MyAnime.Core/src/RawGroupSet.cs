namespace MyAnime.Core;

/// <summary>Ensemble de sous-listes AniList d'UNE série/film.</summary>
public sealed record RawGroupSet(string Id, string Name, IReadOnlyList<RawGroup> Groups);
