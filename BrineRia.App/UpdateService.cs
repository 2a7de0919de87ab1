/*
 * Fetches two remote JSON documents over a caller-supplied HttpClient: an announcement feed,
 * turned into an AnnouncementInfo, and the GitHub latest-release endpoint, turned into a
 * ReleaseInfo. The announcement path does not throw for network, parse or cancellation failures.
 * It answers with the built-in FallbackAnnouncement instead, and also takes from it any field the
 * feed leaves out. The release path lets those exceptions reach the caller and returns null only
 * on a non-success status. ParseReleaseJson is static and accepts any parsed release object, and
 * IsNewer compares its tag against a version string such as CurrentVersion.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrineRia.App;

/// <summary>
/// Bilingual announcement with Zh and En variants side by side; the summary and highlight fields
/// may be null.
/// </summary>
public sealed record AnnouncementInfo(
    string Id,
    string TitleZh,
    string TitleEn,
    string Url,
    string? SummaryZh = null,
    string? SummaryEn = null,
    IReadOnlyList<string>? HighlightsZh = null,
    IReadOnlyList<string>? HighlightsEn = null);

public sealed class UpdateService
{
    private HttpClient _httpClient;
    /// <summary>
    /// Optional hook invoked at the start of every GetLatestAsync call, before the request is
    /// built, so it fires even when the request later fails.
    /// </summary>
    private Action? _onUpdateCheck;

    private const string LatestUrl =
        "https://api.github.com/repos/example-dev/BrineRia/releases/latest";
    private const string AnnouncementFeedUrl = "https://updates.example/announcements.json";

    /// <summary>
    /// Read once, when the type is first used, from the assembly's informational version attribute.
    /// </summary>
    internal static string CurrentVersion { get; } = typeof(UpdateService)
        .Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!
        .InformationalVersion;

    /// <summary>
    /// Returned whole whenever the feed is unreachable, disabled, malformed or untitled, and used
    /// field by field as the default for anything a valid feed omits.
    /// </summary>
    public static readonly AnnouncementInfo FallbackAnnouncement = new(
        Id: "v0.9.0",
        TitleZh: "v0.9.0 最新版本进展",
        TitleEn: "v0.9.0 Latest Updates",
        Url: "https://github.com/example-dev/BrineRia/releases",
        SummaryZh: "BrineRia for Windows v0.9.0 现已全面拉齐 Mac 端 Vinyl Studio 质感与多源歌词精准度引擎，支持 Win11 任务栏嵌入、顶部悬浮岛与桌面自由悬浮三大模式。",
        SummaryEn: "BrineRia for Windows v0.9.0 brings Mac-parity Vinyl Studio aesthetics, our high-precision multi-source lyrics engine, and Win11 Taskbar / Top Island / Free Float desktop modes.",
        HighlightsZh:
        [
            "歌词匹配提速 3.6×：多源渐进式早停引擎，实测 100 首命中率 99.0%，纯音乐 0 误匹配",
            "桌面三模式全线双行：Win11 居中任务栏左下角、顶部悬浮岛与自由悬浮均实时响应单/双行切换",
            "自由悬浮更跟手：基于真实歌词胶囊贴边拖拽（直达顶/底边），6 键全图标悬停栏紧贴操控",
            "智能鼠标穿透避让：锁定穿透状态下鼠标移近歌词自动隐藏避让，零遮挡点击后方窗口",
            "自动更新检测已默认开启：后台静默监测 GitHub Releases 新版并在左下角即时提醒"
        ],
        HighlightsEn:
        [
            "3.6× faster lyrics lookup with progressive early-exit consensus (99.0% hit rate, 0% instrumental FP)",
            "Full double-line lyrics across Win11 Taskbar bottom-left, Top Island, and Free Float overlays",
            "Smart capsule-edge free dragging right up to top/bottom edges with compact 6-icon hover bar",
            "Auto-dodge click-through: locked lyrics softly fade out on cursor hover so underlying clicks are unobstructed",
            "Automatic update checks enabled by default with instant bottom-left alerts for new releases"
        ]);

    public UpdateService(HttpClient client, Action? onUpdateCheck = null)
    {
        _httpClient = client;
        _onUpdateCheck = onUpdateCheck;
    }

    /// <summary>
    /// Every early return and every caught exception kind yields FallbackAnnouncement unchanged
    /// rather than a partial result.
    /// </summary>
    public async Task<AnnouncementInfo> GetAnnouncementAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, AnnouncementFeedUrl);
            request.Headers.UserAgent.Add(new ProductInfoHeaderValue("BrineRia-Windows", "0.9"));

            using var response = await _httpClient
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return FallbackAnnouncement;
            }

            await using var stream = await response.Content
                .ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            using var json = await JsonDocument
                .ParseAsync(stream, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            var root = json.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return FallbackAnnouncement;
            }

            // Only a literal JSON false disables the feed; a missing key, true, or the string
            // "false" lets processing continue.
            if (root.TryGetProperty("enabled", out var enabledProp) &&
                enabledProp.ValueKind == JsonValueKind.False)
            {
                return FallbackAnnouncement;
            }

            // A missing id or url falls back to the built-in value, while the titles stay null so
            // the check below can tell whether the feed supplied any title at all.
            var id = GetStringProp(root, "id") ?? FallbackAnnouncement.Id;
            var titleZh = GetStringProp(root, "title_zh");
            var titleEn = GetStringProp(root, "title_en");
            var url = GetStringProp(root, "url") ?? FallbackAnnouncement.Url;

            // At least one non-blank title is required; without one the whole feed is discarded
            // instead of pairing fallback text with a feed id.
            if (string.IsNullOrWhiteSpace(titleZh) && string.IsNullOrWhiteSpace(titleEn))
            {
                return FallbackAnnouncement;
            }

            // body_* takes precedence over summary_*. For example, a feed with only summary_en
            // gets that text for SummaryEn and the fallback Chinese summary for SummaryZh.
            var summaryZh = GetStringProp(root, "body_zh") ?? GetStringProp(root, "summary_zh") ?? FallbackAnnouncement.SummaryZh;
            var summaryEn = GetStringProp(root, "body_en") ?? GetStringProp(root, "summary_en") ?? FallbackAnnouncement.SummaryEn;

            var highlightsZh = GetStringArrayProp(root, "highlights_zh") ?? FallbackAnnouncement.HighlightsZh;
            var highlightsEn = GetStringArrayProp(root, "highlights_en") ?? FallbackAnnouncement.HighlightsEn;

            // A blank title in one language is filled from the other; the guard above ensures at
            // least one is non-blank, which is what the null-forgiving operators rely on.
            return new AnnouncementInfo(
                Id: id,
                TitleZh: string.IsNullOrWhiteSpace(titleZh) ? titleEn! : titleZh,
                TitleEn: string.IsNullOrWhiteSpace(titleEn) ? titleZh! : titleEn,
                Url: url,
                SummaryZh: summaryZh,
                SummaryEn: summaryEn,
                HighlightsZh: highlightsZh,
                HighlightsEn: highlightsEn);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or
            JsonException or
            OperationCanceledException or
            InvalidOperationException)
        {
            // Cancellation is also absorbed here rather than propagated, so a caller sees a
            // cancelled fetch exactly like a failed one.
            return FallbackAnnouncement;
        }
    }

    /// <summary>
    /// Returns null when the key is missing or its value is not a JSON string, so a number or JSON
    /// null counts as absent; an empty string comes back as an empty string, not null.
    /// </summary>
    private static string? GetStringProp(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return prop.GetString();
    }

    /// <summary>
    /// Keeps only non-blank string items, trimmed, and skips every other kind. If nothing survives
    /// it returns null so the caller's ?? picks the fallback: [" ", 3] gives null, while [" a "]
    /// gives ["a"].
    /// </summary>
    private static IReadOnlyList<string>? GetStringArrayProp(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var list = new List<string>();
        foreach (var item in prop.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var value = item.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    list.Add(value.Trim());
                }
            }
        }

        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Unlike GetAnnouncementAsync, network, JSON and cancellation exceptions propagate, and
    /// ParseReleaseJson throws JsonException for a payload without a usable tag. A null result
    /// means only a non-success HTTP status.
    /// </summary>
    public async Task<ReleaseInfo?> GetLatestAsync(CancellationToken cancellationToken)
    {
        _onUpdateCheck?.Invoke();

        using var request = new HttpRequestMessage(HttpMethod.Get, LatestUrl);
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("BrineRia-Windows", "0.9"));
        // Asks for GitHub's REST JSON media type for the release object.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));

        using var response = await _httpClient
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        using var json = await JsonDocument
            .ParseAsync(stream, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        return ParseReleaseJson(json.RootElement);
    }

    /// <summary>
    /// Only tag_name is required. name, body and html_url become empty strings when absent or not
    /// strings, and the download URL stays null when no asset qualifies.
    /// </summary>
    public static ReleaseInfo ParseReleaseJson(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Release payload is not a JSON object.");
        }

        var tag = root.TryGetProperty("tag_name", out var tagProp) &&
                  tagProp.ValueKind == JsonValueKind.String
            ? (tagProp.GetString() ?? "")
            : "";
        if (string.IsNullOrWhiteSpace(tag))
        {
            throw new JsonException("Release payload missing tag_name.");
        }

        var name = root.TryGetProperty("name", out var nameProp) && nameProp.ValueKind == JsonValueKind.String
            ? (nameProp.GetString() ?? "")
            : "";

        var body = root.TryGetProperty("body", out var bodyProp) && bodyProp.ValueKind == JsonValueKind.String
            ? (bodyProp.GetString() ?? "")
            : "";

        var htmlUrl = root.TryGetProperty("html_url", out var htmlUrlProp) && htmlUrlProp.ValueKind == JsonValueKind.String
            ? (htmlUrlProp.GetString() ?? "")
            : "";

        // Final preference order is the exact installer, then any other Setup exe, then the exact
        // portable zip, then any other Windows or win-x64 exe. Within each loose tier, ??= keeps
        // the first match in array order.
        string? downloadUrl = null;
        if (root.TryGetProperty("assets", out var assetsProp) && assetsProp.ValueKind == JsonValueKind.Array)
        {
            string? setup = null;
            string? portable = null;
            string? generic = null;

            foreach (var asset in assetsProp.EnumerateArray())
            {
                if (asset.ValueKind != JsonValueKind.Object) continue;

                var assetName = asset.TryGetProperty("name", out var assetNameProp) && assetNameProp.ValueKind == JsonValueKind.String
                    ? (assetNameProp.GetString() ?? "")
                    : "";
                var urlStr = asset.TryGetProperty("browser_download_url", out var downloadUrlProp) &&
                             downloadUrlProp.ValueKind == JsonValueKind.String
                    ? downloadUrlProp.GetString()
                    : null;
                // Assets without a usable download URL are ignored, even when their names match.
                if (string.IsNullOrWhiteSpace(urlStr)) continue;

                // The exact installer name wins outright. It overwrites any loosely matched Setup
                // exe seen earlier and stops the scan. For example, [Foo-Setup.exe,
                // BrineRia-Windows-Setup.exe] picks the second.
                if (assetName.Equals("BrineRia-Windows-Setup.exe", StringComparison.OrdinalIgnoreCase))
                {
                    setup = urlStr;
                    break;
                }
                if (assetName.Equals("BrineRia-Windows-win-x64-portable.zip", StringComparison.OrdinalIgnoreCase))
                {
                    // The scan continues past the portable zip in case the exact installer appears
                    // later in the array.
                    portable ??= urlStr;
                    continue;
                }
                if (assetName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                    (assetName.Contains("Setup", StringComparison.OrdinalIgnoreCase) ||
                     assetName.Contains("Windows", StringComparison.OrdinalIgnoreCase) ||
                     assetName.Contains("win-x64", StringComparison.OrdinalIgnoreCase)))
                {
                    // An exe matched only by Windows or win-x64 lands in generic and ranks below
                    // the portable zip; for example, BrineRia-win-x64.exe.
                    if (assetName.Contains("Setup", StringComparison.OrdinalIgnoreCase)) setup ??= urlStr;
                    else generic ??= urlStr;
                }
            }

            downloadUrl = setup ?? portable ?? generic;
        }

        return new ReleaseInfo(tag, name, body, htmlUrl, downloadUrl);
    }

    /// <summary>
    /// True only when the comparer orders current strictly before the release tag, so equal
    /// versions do not count as newer.
    /// </summary>
    public static bool IsNewer(string current, ReleaseInfo latest)
    {
        return BrineRia.Core.VersionComparison.Compare(current, latest.TagName) < 0;
    }
}
