// Stand-in for the Windows API (Windows.Media.Control): the media session manager, its sessions
// and their properties, as far as SmtcService calls them. It behaves like a small player host:
// a test adds and removes sessions and sets what they play; play/pause, seek and skip change a
// session's state when its controls allow it, and each change raises the event the real manager
// raises. Compiled only into BrineRia.Platform's net10.0 build, which has no Windows SDK.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Media.Control;

public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

public sealed class SessionsChangedEventArgs;
public sealed class CurrentSessionChangedEventArgs;
public sealed class MediaPropertiesChangedEventArgs;
public sealed class PlaybackInfoChangedEventArgs;
public sealed class TimelinePropertiesChangedEventArgs;

/// <summary>
/// The process-wide manager. RequestAsync always hands out the same one, as Windows does.
/// </summary>
public sealed class GlobalSystemMediaTransportControlsSessionManager
{
    public static GlobalSystemMediaTransportControlsSessionManager Host { get; } = new();
    readonly List<GlobalSystemMediaTransportControlsSession> sessions = [];
    GlobalSystemMediaTransportControlsSession? current;

    public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, SessionsChangedEventArgs>? SessionsChanged;
    public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, CurrentSessionChangedEventArgs>? CurrentSessionChanged;

    public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() => Task.FromResult(Host);
    public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() => sessions.ToArray();
    public GlobalSystemMediaTransportControlsSession? GetCurrentSession() => current;

    /// <summary>A player opens a session; the first one also becomes current.</summary>
    public void Add(GlobalSystemMediaTransportControlsSession session)
    {
        sessions.Add(session);
        SessionsChanged?.Invoke(this, new());
        if (current is null) SetCurrent(session);
    }

    /// <summary>A player closes its session; current moves to the first one left.</summary>
    public void Remove(GlobalSystemMediaTransportControlsSession session)
    {
        sessions.Remove(session);
        SessionsChanged?.Invoke(this, new());
        if (current == session) SetCurrent(sessions.FirstOrDefault());
    }

    public void SetCurrent(GlobalSystemMediaTransportControlsSession? session)
    {
        current = session;
        CurrentSessionChanged?.Invoke(this, new());
    }

    /// <summary>Closes every session, so a test starts from an empty host.</summary>
    public void Reset() { foreach (var s in sessions.ToArray()) Remove(s); }
}

public sealed class GlobalSystemMediaTransportControlsSession(string sourceAppUserModelId)
{
    readonly List<(string Title, string Artist, string Album, double Seconds)> playlist = [];
    int index;
    IRandomAccessStreamReference? thumbnail;
    GlobalSystemMediaTransportControlsSessionMediaProperties media = new("", "", "", null);
    GlobalSystemMediaTransportControlsSessionTimelineProperties timeline = new(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero);
    GlobalSystemMediaTransportControlsSessionPlaybackStatus status = GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped;
    double? rate = 1;

    public string SourceAppUserModelId { get; } = sourceAppUserModelId;
    /// <summary>What the player lets a remote control do; the host may turn each off.</summary>
    public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; } = new();

    public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs>? MediaPropertiesChanged;
    public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs>? PlaybackInfoChanged;
    public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, TimelinePropertiesChangedEventArgs>? TimelinePropertiesChanged;

    public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() => Task.FromResult(media);
    public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() => timeline;
    public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() => new(status, rate, Controls);

    /// <summary>The player loads a playlist (with one picture for all of it) and cues its first track.</summary>
    public void Load(IRandomAccessStreamReference? artwork, params (string Title, string Artist, string Album, double Seconds)[] tracks)
    {
        playlist.Clear();
        playlist.AddRange(tracks);
        thumbnail = artwork;
        Cue(0);
    }

    public void SetPlayback(GlobalSystemMediaTransportControlsSessionPlaybackStatus playbackStatus, double? playbackRate = 1)
    {
        status = playbackStatus;
        rate = playbackRate;
        PlaybackInfoChanged?.Invoke(this, new());
    }

    public void SetPosition(double seconds)
    {
        timeline = timeline with { Position = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, timeline.EndTime.TotalSeconds)) };
        TimelinePropertiesChanged?.Invoke(this, new());
    }

    public Task<bool> TryTogglePlayPauseAsync()
    {
        if (!Controls.IsPlayPauseToggleEnabled) return Task.FromResult(false);
        SetPlayback(status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
            ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing, rate);
        return Task.FromResult(true);
    }

    /// <summary>The position is absolute ticks on the session's timeline.</summary>
    public Task<bool> TryChangePlaybackPositionAsync(long requestedPlaybackPosition)
    {
        if (!Controls.IsPlaybackPositionEnabled) return Task.FromResult(false);
        SetPosition(TimeSpan.FromTicks(requestedPlaybackPosition).TotalSeconds);
        return Task.FromResult(true);
    }

    public Task<bool> TrySkipNextAsync() => Task.FromResult(Controls.IsNextEnabled && index + 1 < playlist.Count && Cue(index + 1));
    public Task<bool> TrySkipPreviousAsync() => Task.FromResult(Controls.IsPreviousEnabled && index > 0 && Cue(index - 1));

    bool Cue(int at)
    {
        index = at;
        var (title, artist, album, seconds) = playlist.Count > 0 ? playlist[at] : ("", "", "", 0);
        media = new(title, artist, album, thumbnail);
        timeline = new(TimeSpan.Zero, TimeSpan.FromSeconds(seconds), TimeSpan.Zero);
        MediaPropertiesChanged?.Invoke(this, new());
        TimelinePropertiesChanged?.Invoke(this, new());
        return true;
    }
}

public sealed record GlobalSystemMediaTransportControlsSessionMediaProperties(string Title, string Artist, string AlbumTitle, IRandomAccessStreamReference? Thumbnail);

public sealed record GlobalSystemMediaTransportControlsSessionTimelineProperties(TimeSpan StartTime, TimeSpan EndTime, TimeSpan Position);

public sealed record GlobalSystemMediaTransportControlsSessionPlaybackInfo(GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus, double? PlaybackRate, GlobalSystemMediaTransportControlsSessionPlaybackControls Controls);

public sealed class GlobalSystemMediaTransportControlsSessionPlaybackControls
{
    public bool IsPlaybackPositionEnabled { get; set; } = true;
    public bool IsPlayPauseToggleEnabled { get; set; } = true;
    public bool IsNextEnabled { get; set; } = true;
    public bool IsPreviousEnabled { get; set; } = true;
}
