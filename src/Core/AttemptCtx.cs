/*
 * Immutable record holding six positional values that compared by value, not reference.
 */
using System;

namespace Brivebex.Core;

public sealed record AttemptCtx(int Tmdb, string Type, int Season, int Episode, string Voice, string Quality);
