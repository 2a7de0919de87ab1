/*
 * Sends anonymous usage events as JSON POSTs. CaptureAsync checks IsEnabled, then BuildProperties
 * builds fixed device fields plus only the allowed, correctly typed properties for a known event.
 * SerializePayload then wraps these with the API key and a "win_"-prefixed installation ID.
 * BuildPayload runs the same two steps without sending and returns null for unknown events. One
 * HttpClient is created on the first send and reused until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Globalization;
using System.Threading.Tasks;

namespace BrineRia.Core;

/// <summary>Privacy-first PostHog capture with an anonymous installation ID.</summary>
public sealed class AppAnalytics : IDisposable
{
    public const string ApiKey = "<posthog-project-api-key>";
    public const string Endpoint = "https://telemetry.example/t/capture/";

    private readonly string _appVersion;
    private readonly Func<Guid> _getOrCreateId;
    private readonly bool _auditMode; private readonly bool _testMode;
    private HttpClient? _client;
    private bool _enabled, _disposed;

    public AppAnalytics(string appVersion, Func<Guid> getOrCreateId, bool isEnabled = true, bool isAuditMode = false, bool isTestMode = false)
    {
        _appVersion = appVersion;
        _getOrCreateId = getOrCreateId;
        _auditMode = isAuditMode;
        _testMode=isTestMode;
        _enabled = isEnabled;
    }

    public bool IsEnabled
    {
        // Audit mode, test mode and disposal each force false whatever the stored flag holds, so
        // setting true cannot override them.
        get => _enabled && !_auditMode && !_testMode && !_disposed;
        // Turning off cancels in-flight posts on the existing client; these surface as
        // TaskCanceledException and are swallowed in CaptureAsync.
        set { _enabled = value; if (!value) _client?.CancelPendingRequests(); }
    }

    public static string? BuildPayload(string eventName, Guid anonymousId, string appVersion,
        IReadOnlyDictionary<string, object?>? properties = null)
    {
        var fields = BuildProperties(eventName, appVersion, properties); return fields is null?null:SerializePayload(eventName,anonymousId,fields);
    }

    private static Dictionary<string,object?>? BuildProperties(string eventName, string appVersion, IReadOnlyDictionary<string,object?>? properties)
    {
        // These six fields, including both $-prefixed flags, go on every event whatever the caller
        // passes.
        var fields = new Dictionary<string, object?>
        {
            ["platform"]="windows",["app_version"]=appVersion,["os_version"]=Environment.OSVersion.Version.ToString(),
            ["locale"]=CultureInfo.CurrentCulture.Name,["$geoip_disable"]=true,["$process_person_profile"]=false
        };
        // Copies a caller value only if the key exists and its runtime type is T; for example
        // latency_ms given as a long 120 is dropped, because a boxed long is not an int.
        static void Copy<T>(string key, IReadOnlyDictionary<string, object?>? props, Dictionary<string, object?> fields) { if (props?.TryGetValue(key, out var v) == true && v is T t) fields[key] = t; }
        switch (eventName)
        {
            case "app_launched":
                Copy<bool>("is_first_launch",properties,fields); break;
            case "player_active":
                Copy<string>("player_name",properties,fields); break;
            case "lyrics_match_result":
                Copy<string>("outcome",properties,fields); Copy<string>("provider",properties,fields); Copy<int>("latency_ms",properties,fields); break;
            case "display_mode_changed":
                Copy<string>("mode",properties,fields); break;
            case "feature_used":
                Copy<string>("feature",properties,fields); break;
            case "announcement_opened":
            case "app_active_heartbeat":
            case "update_checked":
            case "support_window_opened":
                break;
            // Unknown event names yield null, so nothing is serialized or sent.
            default:
                return null;
        }
        return fields;
    }

    private static string SerializePayload(string eventName, Guid anonymousId, Dictionary<string,object?> fields)
    {
        // The D format gives the Guid as hyphenated hex, so distinct_id reads like
        // win_xxxxxxxx-xxxx-…; @event escapes the keyword so the JSON key is event.
        return JsonSerializer.Serialize(new{api_key=ApiKey,@event=eventName,distinct_id=$"win_{anonymousId:D}",properties=fields});
    }

    /// <summary>Fire-and-forget capture. Network failures are deliberately silent.</summary>
    public async Task CaptureAsync(string eventName, IReadOnlyDictionary<string, object?>? properties = null)
    {
        if (!IsEnabled) return;
        var fields = BuildProperties(eventName, _appVersion, properties);
        if (fields is null) return;
        // The ID callback runs only after the event name has been accepted.
        var payload = SerializePayload(eventName, _getOrCreateId(), fields);
        // Cookies and redirects are off and each post waits at most 8 seconds; a timeout ends as
        // TaskCanceledException.
        _client ??= new HttpClient(new HttpClientHandler { UseCookies = false,
            AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) };

        try
        {
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            // The response is disposed unread, so status codes are never checked.
            using var response = await _client.PostAsync(Endpoint, content).ConfigureAwait(false);
        }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) { }
    }

    /// <summary>
    /// Setting _disposed first turns IsEnabled false, so a later CaptureAsync returns before it
    /// could recreate the client.
    /// </summary>
    public void Dispose() { _disposed = true; _client?.Dispose(); _client = null; }
}
