/*
 * Builds a size-bounded JSON crash record from an exception, with user home directories removed
 * from the message and stack frames, stores it as a single pending file, and later uploads it
 * once. BuildPayload produces the JSON, and WritePendingCrash stores it by writing a temp file and
 * then moving it into place. FlushPendingAsync reads and deletes that file under the same
 * PendingLock, then posts its contents to Endpoint with an eight-second timeout. IO, permission,
 * HTTP and cancellation exceptions in the file and upload steps are caught and dropped, so a
 * record can be lost without the caller seeing an error.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrineRia.Core;

public static partial class CrashReporter {
    public const string Endpoint = "https://telemetry.example/t/crash/";
    /// <summary>
    /// The same cap bounds the JSON that BuildPayload aims for and the file length that
    /// FlushPendingAsync will read; a larger file is deleted unsent.
    /// </summary>
    const int MaxPayloadBytes = 32768;
    static readonly TimeSpan UploadTimeout = TimeSpan.FromSeconds(8);
    static readonly object PendingLock = new();

    /// <summary>
    /// Sanitize applies this first, replacing a whole prefix such as C:\Users\name\ with
    /// &lt;user-dir&gt;\.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z]:\\Users\\[^\\\s]+\\", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindowsHome();
    /// <summary>
    /// Group 1 keeps the /Users/ or /home/ prefix, so /home/u/src/a.cs becomes
    /// /home/&lt;redacted&gt;/src/a.cs.
    /// </summary>
    [GeneratedRegex(@"(/(?:Users|home)/)[^/\s]+/")]
    private static partial Regex UnixHome();
    /// <summary>
    /// Only ids made of mac_ or win_ plus 8 to 64 letters, digits or hyphens are sent; any other
    /// value leaves distinct_id out of the payload.
    /// </summary>
    [GeneratedRegex(@"\A(mac|win)_[A-Za-z0-9-]{8,64}\z")]
    private static partial Regex DistinctId();
    public static string Sanitize(string text) => UnixHome().Replace(WindowsHome().Replace(text,
        $@"<user-dir>\"), "$1<redacted>/");

    public static string BuildPayload(Exception ex, string kind, string appVersion, string osVersion,
        string arch, string distinctId, bool includeMessage = true) {
        // Each stack trace line becomes one frame; at most 40 are kept, each sanitized and then
        // cut to 240 characters.
        var frames = new StackTrace(ex, true).ToString()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(40).Select(frame => Limit(Sanitize(frame), 240)).ToList();
        // The frames list is stored by reference, so removing frames below changes what the next
        // serialization emits. With includeMessage false the message is an empty string, not
        // absent.
        var payload = new Dictionary<string, object?> {
            ["platform"] = "windows", ["kind"] = kind,
            ["exception_type"] = Limit(ex.GetType().FullName ?? ex.GetType().Name, 120),
            ["message"] = includeMessage ? Limit(Sanitize(ex.Message), 500) : "",
            ["app_version"] = Limit(appVersion, 32), ["os_version"] = Limit(osVersion, 120),
            ["arch"] = Limit(arch, 32), ["timestamp_utc"] = DateTimeOffset.UtcNow, ["frames"] = frames
        };
        if (distinctId is not null && DistinctId().IsMatch(distinctId)) {
            payload["distinct_id"] = distinctId;
        }
        var json = JsonSerializer.Serialize(payload);
        // Trailing frames are dropped one at a time until the UTF-8 size is at most 32768 bytes;
        // if frames run out first, the oversized JSON is returned as is.
        while (Encoding.UTF8.GetByteCount(json) > MaxPayloadBytes && frames.Count > 0) {
            frames.RemoveAt(frames.Count - 1);
            json = JsonSerializer.Serialize(payload);
        }
        return json;
    }

    /// <summary>
    /// Cuts to at most length UTF-16 units, stepping back one unit when the cut would split a
    /// surrogate pair; with length 240 and a high surrogate at index 239, 239 units are kept.
    /// </summary>
    private static string Limit(string text, int length) {
        if (text.Length <= length) {
            return text;
        }
        if (char.IsHighSurrogate(text[length - 1])) {
            length--;
        }
        return text[..length];
    }

    /// <summary>
    /// Holds at most one pending record: each successful write replaces the previous one.
    /// </summary>
    public static void WritePendingCrash(string path, string payloadJson) {
        lock (PendingLock) {
            // Randomize the temp name per attempt so concurrent writers never share
            // one temp file.
            var temp = $"{path}.{Guid.NewGuid():N}.tmp";
            try {
                // Relative paths lack a directory component; Directory.CreateDirectory("") throws.
                var directory = Path.GetDirectoryName(path);
                if (directory is { Length: > 0 }) {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(temp, payloadJson);
                // A blocked overwrite (e.g. another process holds the pending file) must
                // not propagate, because the lock above only serializes threads within
                // this process.
                File.Move(temp, path, overwrite: true);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            } finally {
                // After a successful move the temp file no longer exists, so this only removes
                // leftovers from a failed write or move.
                try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    public static async Task FlushPendingAsync(string path, bool isEnabled, bool isTestOrAuditMode,
        HttpClient? client = null) {
        // In test or audit mode the pending file is left untouched rather than consumed.
        if (isTestOrAuditMode) {
            return;
        }
        string? data = null;
        lock (PendingLock) {
            try {
                var info = new FileInfo(path);
                if (!info.Exists) {
                    return;
                }
                // When reporting is disabled, the file is deleted without being read, so no data
                // is sent.
                if (isEnabled && info.Length <= MaxPayloadBytes) {
                    data = File.ReadAllText(path);
                }
                // Consume oversized or user-declined records too; otherwise they would
                // linger and could be sent after consent is withdrawn.
                info.Delete();
            }
            catch (IOException) {
                // A failed read or delete skips the upload; the file may remain for a later flush.
                return;
            }
            catch (UnauthorizedAccessException) {
                return;
            }
        }
        if (string.IsNullOrWhiteSpace(data)) {
            return;
        }
        // One-shot send: the record is deleted before sending and never retransmitted,
        // even after a failure or timeout. The fallback client is disposed after the
        // attempt.
        var ownedClient = client is null ? new HttpClient(new HttpClientHandler {
            UseCookies = false, AllowAutoRedirect = false
        }) : null;
        // The timeout covers the request until the response headers arrive; the response body and
        // status code are never examined.
        using var timeout = new CancellationTokenSource(UploadTimeout);
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) {
            Content = new StringContent(data, Encoding.UTF8, "application/json")
        };
        try {
            using var unused = await (client ?? ownedClient!).SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException) { } catch (OperationCanceledException) { }
        finally {
            ownedClient?.Dispose();
        }
    }
}
