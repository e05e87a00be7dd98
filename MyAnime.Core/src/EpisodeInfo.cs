/*
 * Holds one episode: its reference, an optional air date, and optional title and runtime.
 */
using System;

namespace MyAnime.Core;

public sealed record EpisodeInfo(EpisodeRef Ref, DateOnly? AirDate, string? Title = null, int? Runtime = null);
