namespace SwarmKit.MenuFx.Models;

/// <summary>Style of an orb burst: scattered orbs, level-up cubes or the chest's fountain.</summary>
public enum BurstStyle { Orbs, Cubes, ChestFountain }

/// <summary>
/// Settings of one burst: rate and size of the particles, seconds per card by rarity index, style,
/// minimum duration, and the chest fountain's speed, spread (degrees), tier, row delay, spacing
/// (share of the width) and tilt (degrees per step).
/// </summary>
public sealed record OrbSettings(float PerSecond, float Size, float[] Seconds, BurstStyle Style, float MinSeconds,
    float FountainSpeed, float FountainSpread, int ChestTier, float FountainDelay, float FountainSpacing,
    float FountainTilt);

/// <summary>Settings of the glitch rain: spawn window, columns per second, character size and fall speed.</summary>
public sealed record GlitchRainSettings(float Seconds, float PerSecond, float CharSize, float Speed);
