/*
 * Declares the settings value sets for theme, appearance and capsule presets, sound cues, lyric
 * colour and display modes, share card themes, stop behaviour and missing-lyrics animation styles.
 * None has explicit numbers, so each member's value is its zero-based position, and inserting or
 * reordering members changes those values.
 */
namespace BrineRia.App;

public enum AppThemeMode
{
    System,
    Light,
    Dark
}

public enum AppearanceStylePreset
{
    Warm,
    Minimal,
    Soft,
    Pure,
    SunsetGlow,
    SakuraMist,
    ObsidianGold,
    MintSoda,
    Custom
}

public enum CapsuleBackgroundPreset
{
    SoftGray,
    FrostedPaper,
    ObsidianDark,
    SlateBlue,
    Transparent,
    Custom
}

public enum InteractionSoundCue
{
    Tick,
    Step,
    Latch,
    Dial,
    Landed,
    Hush
}

public enum LyricColorMode
{
    Solid,
    Gradient
}

public enum LyricsDisplayMode
{
    Taskbar,
    TopIsland,
    FreeFloat
}

public enum ShareCardTheme
{
    VinylNight,
    WarmAlabaster,
    SodaMist
}

public enum PlayerStopBehavior
{
    Hide,
    Keep
}

public enum MissingLyricsAnimationStyle
{
    VinylSeek,
    CassetteB,
    RunawayNotes,
    RadarPulse,
    FloatingCloud,
    EqualizerBounce
}
