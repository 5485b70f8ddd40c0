namespace Client;

/// <summary>
/// Outbound packet prefixes of the friend manager and player options (MainPage.FriendMenus). Each is sent
/// with the player name appended directly, so each carries its op and the "|" that
/// NetworkManager's "type|payload" split expects.
/// </summary>
public static class ClientOutboundActions
{
    public const string FriendRequestAccept = "FriendAccept|";
    public const string FriendAdd = "FriendAdd|";
    public const string FriendRequestDecline = "FriendDecline|";
    public const string FriendRequestCancel = "FriendCancel|";
    public const string ToggleForceReply = "ToggleForceReply|";
    public const string PartyInvite = "PartyInvite|";
    public const string FriendUnblock = "FriendUnblock|";
    public const string FriendBlock = "FriendBlock|";
    // The character sheet's allocation: pending STR|DEX|INT|VIT|STM points.
    public const string AllocateAttributes = "AllocateStats|";
    // Followed by player|option|value.
    public const string PlayerOption = "PlayerOption|";
}
