namespace Client
{
    /// <summary>
    /// Tells the engine how a sound's volume attenuates over distance.
    /// </summary>
    public enum DistanceFalloff
    {
        /// <summary>Linear interpolation from <see cref="SoundDescriptor.MinDistance"/> (full
        /// volume) to <see cref="SoundDescriptor.MaxDistance"/> (silent). The default.</summary>
        Linear,

        /// <summary>
        /// Gain inversely proportional to distance, with the authored
        /// <see cref="SoundDescriptor.Attenuation"/> exponent applied.
        /// </summary>
        Inverse,
    }

    /// <summary>
    /// Mixer group a sound routes through.
    /// </summary>
    public enum SoundGroup
    {
        /// <summary>Background music.</summary>
        Music,

        /// <summary>Ambient environmental loops (waterfalls, bugs, wind).</summary>
        Ambience,

        /// <summary>One-shot sound effects (attacks, level-up, UI, target hits).</summary>
        Sfx,
    }
}
