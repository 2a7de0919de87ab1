/*
 * Follows the Windows system media transport control sessions and publishes one snapshot of the
 * chosen player's track. StartAsync gets the session manager, subscribes to its events and runs a
 * first refresh. Later session, media, playback and timeline events rerun RefreshAsync through
 * SafeRefresh, which passes COM and invalid-operation failures to Error instead of throwing.
 * RefreshAsync ranks the sessions, picks the first allowed one with a non-blank title, loads its
 * cached artwork, and sets Current and active, which the seek and transport methods then act on. A
 * generation counter lets a newer refresh or Dispose stop an older refresh after each await.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BrineRia.Core;
using Windows.Media.Control;

namespace BrineRia.Platform;

public sealed class SmtcService : IDisposable
{
    /// <summary>
    /// Sessions whose three change events are subscribed. RefreshSessions keeps this equal to the
    /// manager's session list, so each session is subscribed once and removed sessions are
    /// unsubscribed.
    /// </summary>
    private readonly HashSet<GlobalSystemMediaTransportControlsSession> observed = [];
    private GlobalSystemMediaTransportControlsSessionManager? manager;
    private GlobalSystemMediaTransportControlsSession? active;
    /// <summary>
    /// Incremented by each refresh and by Dispose. A refresh compares its own value after each
    /// await and stops if another has started, so an older result cannot overwrite a newer one.
    /// </summary>
    private long generation;
    private bool disposed;
    public PlaybackSnapshot? Current { get; private set; }
    /// <summary>
    /// Passed to PlayerCatalog.Allows, and the value "all" also changes how
    /// MediaMetadataSanitizer.Clean runs.
    /// </summary>
    public string Selection { get; private set; } = "auto";
    public event Action<PlaybackSnapshot?>? Changed;
    public event Action<string>? Error;

    public async Task StartAsync()
    {
        manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        manager.SessionsChanged += SessionsChanged;
        manager.CurrentSessionChanged += CurrentSessionChanged;
        RefreshSessions();
        await RefreshAsync();
    }

    public async Task SelectAsync(string selection)
    {
        // Unlike event-driven refreshes, this path does not go through SafeRefresh, so refresh
        // exceptions reach the caller.
        Selection = selection;
        await RefreshAsync();
    }

    private void RefreshSessions()
    {
        if (manager is null) return;
        var sessions = manager.GetSessions().ToHashSet();
        // The removals are copied with ToArray first because observed is modified inside the loop.
        foreach (var removed in observed.Where(s => !sessions.Contains(s)).ToArray())
        {
            Unsubscribe(removed);
            observed.Remove(removed);
        }
        foreach (var added in sessions.Where(s => !observed.Contains(s)))
        {
            observed.Add(added);
            added.MediaPropertiesChanged += MediaChanged;
            added.PlaybackInfoChanged += PlaybackChanged;
            added.TimelinePropertiesChanged += TimelineChanged;
        }
    }

    /// <summary>
    /// Event handlers must be async void. SafeRefresh turns the expected failures into Error
    /// callbacks.
    /// </summary>
    private async void SessionsChanged(GlobalSystemMediaTransportControlsSessionManager sender, SessionsChangedEventArgs args) { RefreshSessions(); await SafeRefresh(); }
    private async void CurrentSessionChanged(GlobalSystemMediaTransportControlsSessionManager sender, CurrentSessionChangedEventArgs args) => await SafeRefresh();
    private async void MediaChanged(GlobalSystemMediaTransportControlsSession sender, MediaPropertiesChangedEventArgs args) => await SafeRefresh();
    private async void PlaybackChanged(GlobalSystemMediaTransportControlsSession sender, PlaybackInfoChangedEventArgs args) => await SafeRefresh();
    private async void TimelineChanged(GlobalSystemMediaTransportControlsSession sender, TimelinePropertiesChangedEventArgs args) => await SafeRefresh();
    private async Task SafeRefresh() { try { await RefreshAsync(); } catch (Exception ex) when (ex is COMException or InvalidOperationException) { Error?.Invoke(ex.Message); } }

    private async Task RefreshAsync()
    {
        if (manager is null || disposed) return;
        var currentGeneration = Interlocked.Increment(ref generation);
        var preferred = manager.GetCurrentSession();
        // A bool key ordered descending puts true first, so playing sessions come first and the
        // manager's current session breaks ties. For example, with A paused but current and B
        // playing, B is tried before A.
        var sessions = manager.GetSessions()
            .OrderByDescending(s => s.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
            .ThenByDescending(s => s == preferred)
            .ToArray();
        foreach (var session in sessions)
        {
            if (PlayerCatalog.IsBlacklisted(session.SourceAppUserModelId)) continue;
            var properties = await session.TryGetMediaPropertiesAsync();
            // Another refresh or Dispose ran during the await, so this result is dropped.
            if (currentGeneration != Interlocked.Read(ref generation) || disposed) return;
            if (!PlayerCatalog.Allows(session.SourceAppUserModelId, properties.Title, Selection)) continue;
            var timeline = session.GetTimelineProperties();
            var playback = session.GetPlaybackInfo();
            var player = PlayerCatalog.Identify(session.SourceAppUserModelId);
            // Duration is EndTime minus StartTime in seconds, and the player id falls back to
            // "unknown" when Identify returns null.
            var raw = new Track(properties.Title, properties.Artist, properties.AlbumTitle, (timeline.EndTime - timeline.StartTime).TotalSeconds, false, player?.Id ?? "unknown");
            var track = MediaMetadataSanitizer.Clean(raw, Selection == "all");
            // A title that is blank after cleaning skips this session and tries the next one.
            if (string.IsNullOrWhiteSpace(track.Title)) continue;
            // The key includes the app id and the cleaned metadata, so the same track in two apps
            // is cached separately.
            var artworkKey = $"{session.SourceAppUserModelId}|{track.Title}|{track.Artist}|{track.Album}";
            var artwork = await ReadArtworkCachedAsync(artworkKey, properties.Thumbnail);
            if (currentGeneration != Interlocked.Read(ref generation) || disposed) return;
            active = session;
            // Position is measured from StartTime and stamped with the current UTC time. A null
            // playback rate is treated as 1.
            Current = new PlaybackSnapshot(session.SourceAppUserModelId, track, playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing, (timeline.Position - timeline.StartTime).TotalSeconds, DateTimeOffset.UtcNow, playback.PlaybackRate ?? 1, artwork);
            Changed?.Invoke(Current);
            return;
        }
        // No session qualified, so the state is cleared and listeners receive null.
        active = null; Current = null; Changed?.Invoke(null);
    }

    private const int MaxArtworkCacheEntries = 3;
    /// <summary>
    /// 2 × 1024 × 1024 bytes; larger thumbnails are not read.
    /// </summary>
    private const uint MaxArtworkBytes = 2_097_152;
    /// <summary>
    /// Null results are cached too, so a missing or unreadable thumbnail is not fetched again for
    /// the same key.
    /// </summary>
    private readonly Dictionary<string, byte[]?> artworkCache = new(StringComparer.Ordinal);
    private readonly Queue<string> artworkOrder = new();

    private async Task<byte[]?> ReadArtworkCachedAsync(string key, Windows.Storage.Streams.IRandomAccessStreamReference? thumbnail)
    {
        // Session events fire together on background threads, so the cache and its queue are
        // only touched under this lock.
        lock (artworkCache)
        {
            if (artworkCache.TryGetValue(key, out var cached))
                return cached;
        }

        byte[]? bytes = null;
        if (thumbnail is not null)
        {
            try
            {
                using var stream = await thumbnail.OpenReadAsync();
                if (stream is not null && stream.Size > 0 && stream.Size <= MaxArtworkBytes)
                {
                    // The cast fits because Size was just checked to be at most MaxArtworkBytes.
                    var size = (uint)stream.Size;
                    using var reader = new Windows.Storage.Streams.DataReader(stream.GetInputStreamAt(0));
                    await reader.LoadAsync(size);
                    bytes = new byte[size];
                    reader.ReadBytes(bytes);
                }
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException or IOException)
            {
                bytes = null;
            }
        }

        // Eviction is first in, first out: cache hits return early and never move a key to the
        // back. A key is only added after missing from the cache, checked again under the lock
        // in case a refresh running alongside added it meanwhile, so the queue holds no duplicates.
        lock (artworkCache)
        {
            if (artworkCache.TryGetValue(key, out var added))
                return added;
            if (artworkCache.Count >= MaxArtworkCacheEntries && artworkOrder.Count > 0)
                artworkCache.Remove(artworkOrder.Dequeue());
            artworkCache[key] = bytes;
            artworkOrder.Enqueue(key);
        }
        return bytes;
    }

    public async Task<bool> SeekAsync(double seconds)
    {
        var session = active;
        // Returns false when there is no active session, the player disables position changes, or
        // seconds is NaN or infinite.
        if (session is null || !session.GetPlaybackInfo().Controls.IsPlaybackPositionEnabled || !double.IsFinite(seconds)) return false;
        // The target is StartTime ticks plus the clamped offset. For example, a start of 0 and
        // 12.5 seconds gives 125,000,000 ticks.
        try { return await session.TryChangePlaybackPositionAsync(session.GetTimelineProperties().StartTime.Ticks + TimeSpan.FromSeconds(Math.Max(0, seconds)).Ticks); }
        catch (COMException) { return false; }
    }
    /// <summary>
    /// Each call reads active once into a local, so a refresh clearing it meanwhile does not affect
    /// the call. With no active session, it returns false.
    /// </summary>
    public async Task<bool> ToggleAsync() { var s=active; return s is not null && await s.TryTogglePlayPauseAsync(); }
    public async Task<bool> PreviousAsync() { var s=active; return s is not null && await s.TrySkipPreviousAsync(); }
    public async Task<bool> NextAsync() { var s=active; return s is not null && await s.TrySkipNextAsync(); }
    private void Unsubscribe(GlobalSystemMediaTransportControlsSession s) { s.MediaPropertiesChanged -= MediaChanged; s.PlaybackInfoChanged -= PlaybackChanged; s.TimelinePropertiesChanged -= TimelineChanged; }
    /// <summary>
    /// Setting disposed and bumping generation makes any refresh in progress return at its next
    /// check. Then every event is unsubscribed and the cache and its queue are emptied.
    /// </summary>
    public void Dispose() { disposed = true; Interlocked.Increment(ref generation); if (manager is not null) { manager.SessionsChanged -= SessionsChanged; manager.CurrentSessionChanged -= CurrentSessionChanged; } foreach (var s in observed) Unsubscribe(s); observed.Clear(); lock (artworkCache) { artworkCache.Clear(); artworkOrder.Clear(); } active = null; manager = null; }
}
