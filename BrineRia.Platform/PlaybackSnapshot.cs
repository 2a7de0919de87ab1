/*
 * Holds one app's playback state, with track, position and rate, as captured at one moment.
 */
namespace BrineRia.Platform;

using BrineRia.Core;
using System;

public sealed record PlaybackSnapshot(
    string AppId,
    Track Track,
    bool Playing,
    double Position,
    DateTimeOffset CapturedAt,
    double Rate,
    byte[]? ArtworkBytes = null
);
