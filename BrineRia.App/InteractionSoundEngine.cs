/*
 * Synthesises short sine-sweep sound cues as in-memory 16-bit mono WAV files and plays them
 * without blocking the caller. Each cue's bytes are built once and cached. Play checks the enabled
 * flag and passes the cached bytes to a background task, where a shared lock lets only one task at
 * a time start a SoundPlayer.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Media;

namespace BrineRia.App;

/// <summary>
/// A restrained interaction sound layer. Sounds are cached as PCM wave bytes.
/// </summary>
public static class InteractionSoundEngine
{
    public static bool Enabled
    {
        get => enabled;
        // Setting this changes the flag silently; SetEnabledWithFeedback also plays a cue.
        set => enabled = value;
    }

    private const int SampleRate = 24_000;
    private static readonly ConcurrentDictionary<InteractionSoundCue, byte[]> WaveCache = new();
    private static readonly object PlayLock = new();
    private static bool enabled = true;

    public static double GetCueVolume(InteractionSoundCue cue)
        => cue switch
        {
            InteractionSoundCue.Tick => 0.25,
            InteractionSoundCue.Step => 0.28,
            InteractionSoundCue.Latch => 0.30,
            InteractionSoundCue.Dial => 0.26,
            InteractionSoundCue.Landed => 0.32,
            InteractionSoundCue.Hush => 0.22,
            _ => 0.25,
        };

    public static void Play(InteractionSoundCue cue)
    {
        if (!enabled) return;
        Enqueue(cue);
    }

    public static void SetEnabledWithFeedback(bool nextEnabled)
    {
        // Nothing plays when the value is unchanged. Enqueue does not check the flag, so the Hush
        // cue for disabling still plays after enabled becomes false.
        if (enabled == nextEnabled) return;
        enabled = nextEnabled;
        Enqueue(nextEnabled ? InteractionSoundCue.Tick : InteractionSoundCue.Hush);
    }

    /// <summary>
    /// GetOrAdd may run BuildWaveBytes more than once under contention but keeps one array per cue.
    /// Callers get the shared cached array, so changing it alters every later playback.
    /// </summary>
    public static byte[] SynthesizeWave(InteractionSoundCue cue)
        => WaveCache.GetOrAdd(cue, BuildWaveBytes);

    private static void Enqueue(InteractionSoundCue cue)
    {
        var bytes = SynthesizeWave(cue);
        _ = Task.Run(() =>
        {
            lock (PlayLock)
            {
                // Playback failures are swallowed so the fire-and-forget task never faults.
                try
                {
                    using var stream = new MemoryStream(bytes, writable: false);
                    using var player = new SoundPlayer(stream);
                    player.Play();
                }
                catch (InvalidOperationException) { }
                catch (TimeoutException) { }
                catch (IOException) { }
            }
        });
    }

    private static byte[] BuildWaveBytes(InteractionSoundCue cue)
    {
        (double from, double to, double seconds)[] tones = cue switch
        {
            InteractionSoundCue.Tick => new[] { (560d, 380d, 0.032) },
            InteractionSoundCue.Step => new[] { (380d, 240d, 0.048) },
            InteractionSoundCue.Latch => new[] { (315d, 260d, 0.026), (510d, 400d, 0.032) },
            InteractionSoundCue.Dial => new[] { (820d, 1040d, 0.030) },
            InteractionSoundCue.Landed => new[] { (660d, 660d, 0.039), (880d, 880d, 0.060) },
            InteractionSoundCue.Hush => new[] { (330d, 247d, 0.080) },
            _ => new[] { (560d, 380d, 0.032) },
        };

        // Each tone gets at least 2 samples, so count - 1 below is never zero; a 0.032 s tone at
        // 24 000 Hz gives roughly 768 samples.
        var counts = tones.Select(t => Math.Max(2, (int)(t.seconds * SampleRate))).ToArray();
        var dataSize = counts.Sum() * sizeof(short);
        var volume = GetCueVolume(cue);

        using var stream = new MemoryStream(44 + dataSize);
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        writer.Write(36 + dataSize);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);
        // Standard PCM header fields: format 1, one channel, 24 000 samples per second, 48 000
        // bytes per second, 2-byte blocks, 16 bits per sample.
        writer.Write((ushort)1);
        writer.Write((ushort)1);
        writer.Write(SampleRate);
        writer.Write(SampleRate * sizeof(short));
        writer.Write((ushort)sizeof(short));
        writer.Write((ushort)16);
        writer.Write("data"u8);
        writer.Write(dataSize);

        for (var tone = 0; tone < tones.Length; tone++)
        {
            var (from, to, _) = tones[tone];
            var count = counts[tone];
            for (var i = 0; i < count; i++)
            {
                var seconds = i / (double)SampleRate;
                var progress = i / (double)(count - 1);
                // The phase uses the mean of the start frequency and the current one, so the
                // instantaneous frequency sweeps linearly from 'from' to 'to'; equal values, as in
                // Landed, give a steady pitch.
                var angle = 2 * Math.PI * seconds * (from + ((to - from) * progress * 0.5));

                // Short attack + quadratic decay keeps the cue felt rather than played.
                var envelope = Math.Min(1, seconds / 0.003) * Math.Pow(1 - progress, 2);
                // Peak is 0.38 × cue volume × 32 767; for Tick at 0.25 that is about 3 113, well
                // inside the 16-bit range, and the clamp bounds any rounding.
                var sample = Math.Sin(angle) * envelope * 0.38 * volume * short.MaxValue;
                writer.Write((short)Math.Clamp(Math.Round(sample), short.MinValue, short.MaxValue));
            }
        }

        return stream.ToArray();
    }
}
