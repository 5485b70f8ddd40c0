namespace Client;

/// <summary>Footstep and walk sample names: folder + material + "_" + variant + ".ogg".</summary>
public static class CommonAudio
{
    public const string FootstepSfxFolder = "Audio/Footsteps/";
    public const string SampleUnderscore = "_";
    public const string OggExtension = ".ogg";
    public const string WalkSampleCategory = "walk";
}
