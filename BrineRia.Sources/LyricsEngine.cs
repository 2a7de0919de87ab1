/*
 * Finds lyrics for a track by querying several providers at once, picking a winner with
 * LyricsSelection, and caching the outcome per track. FindAsync starts every provider except
 * LRCMux together, then re-selects after each answer and may stop early when the decision settles.
 * Providers still running are then cancelled. When nothing wins, transient failures are retried
 * once and LRCMux is tried as a fallback. Fetch wraps each provider call with its own timeout and
 * turns known exceptions into error records, so one failing provider does not fail the round.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using BrineRia.Core;

namespace BrineRia.Sources;

/// <summary>
/// Cached is true only when FindAsync returns a stored entry; fresh results always carry false.
/// </summary>
public sealed record EngineResult(SelectionDecision Decision, IReadOnlyList<SourceResult> Sources, bool Cached = false);

public sealed class LyricsEngine
{
    IReadOnlyList<ILyricsSource> sources;
    /// <summary>
    /// Keyed by the Track after any lookup override is applied, so two tracks that resolve to the
    /// same title and artist share an entry; at most 64 entries are kept.
    /// </summary>
    readonly Dictionary<Track, (DateTimeOffset Expires, EngineResult Result)> cache = new();
    readonly object cacheLock = new();
    public LyricsEngine(IReadOnlyList<ILyricsSource> sources) { this.sources = sources; }

    public static LyricsEngine Create(HttpClient client) => new([
        new LrclibSource(client), new NetEaseSource(client), new QqSource(client),
        new KugouSource(client), new LrcMuxSource(client), new SodaSource(client)]);

    static TimeSpan SourceTimeout(string name) => name switch
    {
        // Per-provider request budgets; a slow provider must not hold up the round.
        "LRCLIB" => TimeSpan.FromMilliseconds(3_800),
        "NetEase" => TimeSpan.FromMilliseconds(3_600),
        "QQ" => TimeSpan.FromMilliseconds(3_600),
        "Kugou" => TimeSpan.FromMilliseconds(3_800),
        "LRCMux" => TimeSpan.FromMilliseconds(3_200),
        // Soda is opportunistic and gets a short budget.
        "Soda" => TimeSpan.FromMilliseconds(1_500),
        _ => TimeSpan.FromMilliseconds(4_000),
    };

    /// <summary>
    /// Only timeouts and network or TLS failures count as transient; HTTP status errors and bad
    /// payloads are not retried.
    /// </summary>
    static bool IsTransientError(SourceResult r) => r.Status == "error" &&
        r.Error is "request_timeout" or "network_or_tls_failure";
    public async Task<EngineResult> FindAsync(Track track, CancellationToken ct, bool force = false)
    {
        // An explicit instrumental title needs no requests at all.
        if (LyricsSelection.IsExplicitInstrumental(track.Title))
        {
            // Cancellation is honoured even though no request is made, and this shortcut result is
            // never cached.
            ct.ThrowIfCancellationRequested();
            return new EngineResult(LyricsSelection.Select([], track), [], Cached: false);
        }

        // A lookup override replaces title and artist for the search and is
        // not part of the cache key.
        if (track.LyricsLookup is { } lookup)
        {
            track = track with { Title = lookup.Title, Artist = lookup.Artist, LyricsLookup = null };
        }

        lock (cacheLock)
        {
            // force skips only the read; the fresh result below still overwrites the entry, and
            // expired entries stay until overwritten or evicted.
            if (!force && cache.TryGetValue(track, out var hit) && hit.Expires > DateTimeOffset.UtcNow)
                return hit.Result with { Cached = true };
        }
        var directSources = sources.Where(s => s.Name != "LRCMux").ToArray();
        var muxSource = sources.FirstOrDefault(s => s.Name == "LRCMux");
        var results = new List<SourceResult>(sources.Count);
        SelectionDecision decision = new(null, "no_verified_candidate", new Dictionary<string, string>());
        using var roundCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Every direct fetch starts here, and each task is mapped back to its source; all share
        // roundCts so the leftovers can be cancelled together.
        var pending = directSources.ToDictionary(s => Fetch(s, track, roundCts.Token), s => s);
        // With no NetEase source configured, this starts true, so the grace period below never
        // applies.
        bool netEaseDone = !directSources.Any(s => s.Name == "NetEase");
        DateTimeOffset? consensusReadyAt = null;
        while (pending.Count > 0)
        {
            Task<SourceResult> completed;
            if (consensusReadyAt is { } readyAt && !netEaseDone)
            {
                // Grace runs 600 ms from when consensus was first reached; for example, consensus
                // at T with NetEase answering at T+250 lets its answer in, while silence until
                // T+600 ends the round.
                var grace = readyAt.AddMilliseconds(600) - DateTimeOffset.UtcNow;
                if (grace <= TimeSpan.Zero) break;
                var graceDelay = Task.Delay(grace, ct);
                var waited = await Task.WhenAny(pending.Keys.Cast<Task>().Append(graceDelay))
                    .ConfigureAwait(false);
                if (waited == graceDelay) break;
                completed = (Task<SourceResult>)waited;
            }
            else
            {
                completed = await Task.WhenAny(pending.Keys).ConfigureAwait(false);
            }
            // The task is removed before it is awaited; it has already completed, so the await
            // only unwraps its result.
            pending.Remove(completed);
            var result = await completed.ConfigureAwait(false);
            results.Add(result);
            if (result.Provider == "NetEase") netEaseDone = true;
            // The decision is rebuilt from every candidate seen so far, not just the newest one.
            var candidates = results.Where(r => r.Candidate is not null).Select(r => r.Candidate!).ToArray();
            if (candidates.Length == 0) continue;
            decision = LyricsSelection.Select(candidates, track);
            // An instrumental decision ends the round only once NetEase has
            // answered with its own instrumental marker and the track carries
            // no native id or ISRC.
            if (decision.Reason == "instrumental_recording" && netEaseDone
                && candidates.Any(c => c.Provider == "NetEase"
                    && c.Evidence == LyricsEvidence.Instrumental)
                && string.IsNullOrEmpty(track.NativeId)
                && string.IsNullOrEmpty(track.Isrc)) break;
            // Two unrejected direct candidates from different providers and
            // platforms whose timelines agree form a consensus.
            var validDirect = candidates
                .Where(c => c.Provider != "LRCMux" && c.Evidence == LyricsEvidence.External
                    && LyricsSelection.Rejection(c, track) is null).ToArray();
            // For example, LRCLIB and QQ agreeing counts only if their Platform values differ as
            // well, and neither may be rejected for this track.
            bool directConsensus = validDirect.Length >= 2 && validDirect.Any(a => validDirect.Any(b =>
                a.Provider != b.Provider && a.Platform != b.Platform && LyricsSelection.TimelinesAgree(a, b)));
            // YouTube music videos without native id or ISRC whose winner is
            // within 5s of the player's duration keep waiting for the rest.
            bool prefersNetEaseYt = track.IsMusicVideo && track.Platform == "youtube" &&
                string.IsNullOrEmpty(track.NativeId) && string.IsNullOrEmpty(track.Isrc) &&
                decision.Winner is { } winner && Math.Abs(track.Duration - winner.Duration) <= 5;
            if (decision.Winner is not null && directConsensus && !prefersNetEaseYt)
            {
                // Give NetEase a short grace period if it is still in flight.
                if (netEaseDone) break;
                // Set only once, so later answers do not extend the grace window.
                consensusReadyAt ??= DateTimeOffset.UtcNow;
            }
        }
        roundCts.Cancel();
        // Selection runs again over all collected results, because the loop may have ended on an
        // answer without a candidate, leaving decision stale or at its default.
        decision = LyricsSelection.Select(results.Where(r => r.Candidate is not null).Select(r => r.Candidate!).ToList(), track);
        if (decision.Winner is null && decision.Reason != "instrumental_recording")
        {
            var failedProviders = results
                .Where(IsTransientError)
                .Select(r => r.Provider)
                .ToHashSet(StringComparer.Ordinal);
            var retries = new List<Task<SourceResult>>();
            foreach (var direct in directSources.Where(s => failedProviders.Contains(s.Name)))
                retries.Add(Fetch(direct, track, ct));
            // Providers that failed transiently are retried once, and LRCMux
            // runs once as a fallback.
            if (muxSource is not null) retries.Add(Fetch(muxSource, track, ct));
            if (retries.Count > 0)
            {
                foreach (var r in await Task.WhenAll(retries).ConfigureAwait(false))
                {
                    // The LRCMux result is always recorded, and because it never ran in the round
                    // it replaces nothing; a retried provider's earlier error is replaced only
                    // when the retry yields a candidate.
                    if (r.Provider == "LRCMux" || r.Candidate is not null)
                    {
                        results.RemoveAll(existing => existing.Provider == r.Provider);
                        results.Add(r);
                    }
                }
                decision = LyricsSelection.Select(results.Where(r => r.Candidate is not null)
                    .Select(r => r.Candidate!), track);
            }
        }
        // Cancellation can end the grace wait without an exception, so this makes it surface
        // before anything is cached.
        ct.ThrowIfCancellationRequested();
        var final = new EngineResult(decision, results, Cached: false);
        // Results are cached when something was selected or no provider failed;
        // misses expire after one minute, hits after thirty.
        if (decision.Winner is not null || decision.Reason == "instrumental_recording"
            || results.All(r => r.Status != "error"))
            lock (cacheLock)
            {
                // At capacity, the entry expiring soonest is dropped, even when track already has
                // an entry.
                if (cache.Count >= 64) cache.Remove(cache.MinBy(kv => kv.Value.Expires).Key);
                cache[track] = (DateTimeOffset.UtcNow.AddMinutes(decision.Winner is null ? 1 : 30), final);
            }
        return final;
    }
    /// <summary>
    /// Outer cancellation is rethrown so FindAsync sees it, while a provider's own timeout becomes
    /// an ordinary error result.
    /// </summary>
    static async Task<SourceResult> Fetch(ILyricsSource source, Track track, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The budget comes from the provider name; unknown names get 4000 ms.
        timeout.CancelAfter(SourceTimeout(source.Name));
        try
        {
            var candidate = await source.FetchAsync(track, timeout.Token).ConfigureAwait(false);
            return new(source.Name, candidate, candidate is null ? "no_candidate" : "candidate",
                ElapsedMs: clock.Elapsed.TotalMilliseconds);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or InvalidDataException or FormatException or InvalidOperationException)
        {
            // Round-level cancellation is handled by FindAsync. These
            // errors are diagnostic, not solely HTTP failures.
            var error = ex switch
            {
                OperationCanceledException => "request_timeout",
                HttpRequestException http when http.StatusCode is not null => "provider_http_" + http.StatusCode,
                HttpRequestException => "network_or_tls_failure",
                _ => "invalid_provider_payload",
            };
            // An HTTP failure with a status becomes provider_http_ followed by the status enum
            // name, such as NotFound.
            return new(source.Name, null, "error", error, clock.Elapsed.TotalMilliseconds);
        }
    }
}
