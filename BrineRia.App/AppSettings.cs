/*
 * Holds the user's preferences as properties with defaults, reads them from a JSON file under the
 * local application data folder, and writes them back. Load deserializes the file, clamps numeric
 * ranges and adjusts one capsule case. It returns a fresh default instance when the file is
 * absent, holds JSON null, or fails with an IO, JSON or access error. Save writes the whole object
 * as indented JSON, and GetCapsulePresetDefaults gives the color and opacity for each capsule
 * preset.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BrineRia.App;

public sealed class AppSettings
{
    public AppThemeMode ThemeMode { get; set; } = AppThemeMode.Light;

    public string AccentHex { get; set; } = "#E06D1B";

    public string GradientEndHex { get; set; } = "#FF2E88";

    public LyricsDisplayMode DisplayMode { get; set; } = LyricsDisplayMode.Taskbar;

    public LyricColorMode ColorMode { get; set; } = LyricColorMode.Gradient;

    public double FontSize { get; set; } = 22;

    public double AnimationSpeed { get; set; } = 1;

    public double LyricOpacity { get; set; } = 1;

    public bool BackgroundCapsuleEnabled { get; set; } = true;

    public CapsuleBackgroundPreset CapsulePreset { get; set; } = CapsuleBackgroundPreset.SoftGray;

    public AppearanceStylePreset StylePreset { get; set; } = AppearanceStylePreset.Custom;

    public string CapsuleCustomHex { get; set; } = "#3E3E44";

    public double CapsuleBackgroundOpacity { get; set; } = 0.82;

    public PlayerStopBehavior StopBehavior { get; set; } = PlayerStopBehavior.Keep;

    public MissingLyricsAnimationStyle MissingLyricsStyle { get; set; } = MissingLyricsAnimationStyle.VinylSeek;

    public string PlayerSelection { get; set; } = "auto";

    public string DefaultLaunchPlayer { get; set; } = "none";

    public bool EnglishLanguage { get; set; }

    public bool BilingualEnabled { get; set; } = true;

    public string DisplayScreen { get; set; } = "Primary";

    public double TimeOffsetSeconds { get; set; }

    public bool FloatingDoubleLine { get; set; } = true;

    /// <summary>
    /// Static and private, so System.Text.Json does not write it into the file; one options
    /// instance serves every Save, while Load reads with default options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public bool InteractionSoundsEnabled { get; set; } = true;

    public bool AutoUpdateEnabled { get; set; } = true;

    public bool OverlayLocked { get; set; }

    public bool FloatingVerticalLayout { get; set; }

    public bool MinimizeToTrayOnClose { get; set; } = true;

    public Guid? AnonymousAnalyticsId { get; set; }

    public bool AnonymousAnalyticsEnabled { get; set; } = true;

    public bool HasLaunched { get; set; }

    public double? FloatingLeft { get; set; }

    public double? FloatingTop { get; set; }

    /// <summary>
    /// Rebuilt on each access; Load and Save both use it, so they target the same file.
    /// </summary>
    private static string SettingsPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrineRia",
            "settings.json");

    public static AppSettings Load()
    {
        // Only IO, JSON and access exceptions are caught; any other exception from reading or
        // deserializing reaches the caller.
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                var settings = JsonSerializer.Deserialize<AppSettings>(json);
                if (settings is not null)
                {
                    // Out-of-range values are pulled into bounds, e.g. FontSize 50 becomes 40 and
                    // TimeOffsetSeconds -15 becomes -10; properties absent from the file keep
                    // their initializer defaults.
                    settings.FontSize = Math.Clamp(settings.FontSize, 12, 40);
                    settings.AnimationSpeed = Math.Clamp(settings.AnimationSpeed, 0.5, 2.0);
                    settings.LyricOpacity = Math.Clamp(settings.LyricOpacity, 0.3, 1.0);
                    settings.CapsuleBackgroundOpacity = Math.Clamp(settings.CapsuleBackgroundOpacity, 0.3, 1.0);
                    settings.TimeOffsetSeconds = Math.Clamp(settings.TimeOffsetSeconds, -10, 10);
                    // With the capsule turned off but the preset still on the default SoftGray,
                    // the preset is changed to Transparent in memory; this reaches disk only on
                    // the next Save.
                    if (!settings.BackgroundCapsuleEnabled
                        && settings.CapsulePreset == CapsuleBackgroundPreset.SoftGray)
                    {
                        settings.CapsulePreset = CapsuleBackgroundPreset.Transparent;
                    }

                    return settings;
                }
            }
        }
        catch (IOException)
        {
            // Fall through to defaults.
        }
        catch (JsonException)
        {
            // Fall through to defaults.
        }
        catch (UnauthorizedAccessException)
        {
            // Fall through to defaults.
        }

        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // CreateDirectory returns normally when the folder exists, so every Save can call it;
            // on first run it creates the folder before WriteAllText creates the file.
            var directory = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Replaces the whole file; IO and access errors are swallowed, so the caller never
            // learns that a Save failed.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch (IOException)
        {
            // Settings are best-effort.
        }
        catch (UnauthorizedAccessException)
        {
            // Settings are best-effort.
        }
    }

    public static (string Hex, double Opacity) GetCapsulePresetDefaults(CapsuleBackgroundPreset preset)
    {
        // Values outside the listed presets fall back to the SoftGray pair, which also matches the
        // initial CapsuleCustomHex and CapsuleBackgroundOpacity; Transparent pairs black with
        // opacity 0.
        return preset switch
        {
            CapsuleBackgroundPreset.SoftGray => ("#3E3E44", 0.82),
            CapsuleBackgroundPreset.FrostedPaper => ("#F8F6F1", 0.88),
            CapsuleBackgroundPreset.ObsidianDark => ("#18181C", 0.84),
            CapsuleBackgroundPreset.SlateBlue => ("#1E293B", 0.82),
            CapsuleBackgroundPreset.Transparent => ("#000000", 0),
            _ => ("#3E3E44", 0.82)
        };
    }
}
