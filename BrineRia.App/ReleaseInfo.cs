/*
 * Immutable record holding a release's tag, name, body text, page URL and an optional download
 * URL.
 */
using System.Net.Http;
using System.Text.Json;

namespace BrineRia.App;

public sealed record ReleaseInfo(string TagName, string Name, string Body, string HtmlUrl, string? DownloadUrl = null);
