namespace Client;

public static class CommonGameplay
{
    // Text removed from a footstep name before its material is looked up.
    public const string EntityTypeDoor = "door";
}
