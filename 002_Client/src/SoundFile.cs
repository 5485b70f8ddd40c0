namespace Client
{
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
