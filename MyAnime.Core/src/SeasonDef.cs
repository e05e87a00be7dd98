/*
 * Describes seasons with their episodes, and a layout that pairs one SeasonMode with its list of
 * seasons.
 */
using System.Collections.Generic;

namespace MyAnime.Core;

public sealed record SeasonDef(int Order, string Name, bool IsSpecials, IReadOnlyList<EpisodeInfo> Episodes);

public sealed record SeasonLayout(SeasonMode Mode, IReadOnlyList<SeasonDef> Seasons);
