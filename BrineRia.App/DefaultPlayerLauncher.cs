/*
 * Builds a fixed list of music players, probes the local disk for each one's executable, and
 * starts a chosen player by id. DetectAll is the single source of entries. TryLaunch calls it
 * again on every launch, so detection reflects the disk at call time rather than a cached result.
 * A launch tries the detected executable first and falls back to the player's URI scheme, handed
 * to the shell. No state is kept between calls.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace BrineRia.App;

/// <summary>内置可启动的播放器白名单。</summary>
public sealed record LaunchablePlayer(
    string Id,
    string LabelZh,
    string LabelEn,
    string? DetectedExecutable,
    string? ProtocolUri)
{
    /// <summary>
    /// True only when some candidate path existed at detection; a player with a protocol URI but no
    /// detected executable reports false yet may still start through TryLaunch's protocol branch.
    /// </summary>
    public bool IsInstalled => !string.IsNullOrWhiteSpace(DetectedExecutable);
}

public static class DefaultPlayerLauncher
{
    /// <summary>
    /// Each call re-resolves the special folders and checks every candidate path on disk. It
    /// returns the entries in the order listed, with the "none" entry first carrying no executable
    /// and no URI.
    /// </summary>
    public static IReadOnlyList<LaunchablePlayer> DetectAll()
    {
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        return
        [
            new LaunchablePlayer("none", "不自动启动", "Do not auto-launch", null, null),
            new LaunchablePlayer(
                "spotify",
                "Spotify",
                "Spotify",
                FirstExisting(
                    Path.Combine(roaming, "Spotify", "Spotify.exe"),
                    Path.Combine(localAppData, "Microsoft", "WindowsApps", "Spotify.exe")
                ),
                "spotify:"
            ),
            new LaunchablePlayer(
                "netease",
                "网易云音乐",
                "NetEase Cloud Music",
                FirstExisting(
                    Path.Combine(programFilesX86, "Netease", "CloudMusic", "cloudmusic.exe"),
                    Path.Combine(programFiles, "Netease", "CloudMusic", "cloudmusic.exe"),
                    @"D:\CloudMusic\cloudmusic.exe",
                    @"D:\Program Files\Netease\CloudMusic\cloudmusic.exe",
                    @"D:\Program Files (x86)\Netease\CloudMusic\cloudmusic.exe"
                ),
                "orpheus:"
            ),
            new LaunchablePlayer(
                "qq",
                "QQ 音乐",
                "QQ Music",
                FirstExisting(
                    Path.Combine(programFilesX86, "Tencent", "QQMusic", "QQMusic.exe"),
                    Path.Combine(programFiles, "Tencent", "QQMusic", "QQMusic.exe"),
                    @"D:\Program Files (x86)\Tencent\QQMusic\QQMusic.exe",
                    @"D:\Program Files\Tencent\QQMusic\QQMusic.exe"
                ),
                "qqmusic:"
            ),
            new LaunchablePlayer(
                "soda",
                "汽水音乐",
                "Soda Music",
                FirstExisting(
                    Path.Combine(localAppData, "Programs", "SodaMusic", "SodaMusic.exe"),
                    Path.Combine(localAppData, "SodaMusic", "SodaMusic.exe"),
                    Path.Combine(programFiles, "SodaMusic", "SodaMusic.exe")
                ),
                "sodamusic:"
            ),
            new LaunchablePlayer(
                "kugou",
                "酷狗音乐",
                "Kugou Music",
                FirstExisting(
                    Path.Combine(programFilesX86, "KuGou", "KGMusic", "KuGou.exe"),
                    Path.Combine(programFiles, "KuGou", "KGMusic", "KuGou.exe"),
                    @"D:\Program Files (x86)\KuGou\KGMusic\KuGou.exe"
                ),
                "kugou:"
            ),
            new LaunchablePlayer(
                "apple",
                "Apple Music",
                "Apple Music",
                FirstExisting(Path.Combine(localAppData, "Microsoft", "WindowsApps", "AppleMusic.exe")),
                "applemusic:"
            ),
        ];
    }

    public static bool TryLaunch(string playerId, out string? launchedLabel, bool english)
    {
        launchedLabel = null;
        // The "none" test is case-sensitive while the lookup below ignores case, so an id such as
        // "None" reaches the lookup, matches the "none" entry, and ends with false after
        // launchedLabel has been set.
        if (string.IsNullOrWhiteSpace(playerId) || playerId == "none")
        {
            return false;
        }

        var player = DetectAll().FirstOrDefault(p => string.Equals(p.Id, playerId, StringComparison.OrdinalIgnoreCase));
        if (player is null)
        {
            return false;
        }

        // The label is assigned before any launch attempt, so a false return can still leave it
        // non-null when the player was found but both routes failed; read it only on true.
        launchedLabel = english ? player.LabelEn : player.LabelZh;

        if (!string.IsNullOrWhiteSpace(player.DetectedExecutable) && File.Exists(player.DetectedExecutable))
        {
            try
            {
                // Only Win32Exception is caught, so other failures from Process.Start propagate to
                // the caller.
                Process.Start(new ProcessStartInfo(player.DetectedExecutable)
                {
                    UseShellExecute = true,
                });
                return true;
            }
            catch (Win32Exception)
            {
                // Fall through to protocol launch.
            }
        }

        if (!string.IsNullOrWhiteSpace(player.ProtocolUri))
        {
            try
            {
                // A bare scheme such as "spotify:" starts something only when Windows has a
                // handler registered for it, and resolving it needs UseShellExecute.
                Process.Start(new ProcessStartInfo(player.ProtocolUri)
                {
                    UseShellExecute = true,
                });
                return true;
            }
            catch (Win32Exception)
            {
                // App did not register a handler for that scheme.
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first candidate, in argument order, that is non-blank and exists as a file, or
    /// null when none does. For NetEase, the Program Files (x86) path therefore wins over the D:
    /// drive paths listed after it.
    /// </summary>
    private static string? FirstExisting(params string[] candidates)
        => candidates.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p));
}
