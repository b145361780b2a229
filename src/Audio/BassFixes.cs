using ManagedBass;

namespace JungleTools.Audio;

/// <summary>
/// What BASS has and the wrapper does not name.
/// </summary>
public static class BassFixes
{
    /// <summary>
    /// BASS's own volume effect.
    /// </summary>
    public const EffectType VolumeEffect = (EffectType)9;
}
