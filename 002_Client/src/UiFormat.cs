namespace Client;

/// <summary>Separators used when spoken texts are joined.</summary>
public static class UiFormat
{
    /// <summary>Between a screen's name and its current option, so the reader pauses briefly.</summary>
    public const string BriefPause = ", ";
}
