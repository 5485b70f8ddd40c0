namespace Client.Scripts;

/// <summary>
/// Map and start-up names: the zone-type and shape tokens of the server's map rows (compared after
/// Trim().ToLower(), so lower-case), entity defaults, the language keys MapManager speaks, and the
/// fonts MauiProgram registers.
/// </summary>
public static class Loc
{
    public const string Empty = "";

    // Zone-type tokens (map row column 2) and the circle shape token (column 3).
    public const string CMDWALKABLE = "walkable";
    public const string CMDWALL = "wall";
    public const string CMDDOOR = "door";
    public const string TypeWarp = "warp";
    public const string TypeCircleWall = "circlewall";
    public const string TypeCircleBound = "circlebound";
    public const string CMDNPC = "npc";
    public const string TypeCircle = "circle";

    // MapEntity defaults. MainPage.SkillsAndHotkeys.cs tests entity types against "player" and "monster".
    public const string TypePlayer = "player";
    public const string ColorGreen = "green";

    // Language keys: the unnamed zone kinds, the map-name key prefix and the location lines
    // ({0} = map name, {1} = floor).
    public const string DefaultMapName = "map_unknown";
    public const string DefaultWall = "zone_wall";
    public const string DefaultDoor = "zone_door";
    public const string DefaultWarp = "zone_warp";
    public const string DefaultFloor = "zone_floor";
    public const string MapPrefix = "map_";
    public const string LocationFloor = "location_floor";
    public const string LocationSingle = "location_single";

    /// <summary>The language whose zones are named by the Thai column of the map rows.</summary>
    public const string LangTh = "th";

    public const string PrimaryFontFile = "OpenSans-Regular.ttf";
    public const string PrimaryFontAlias = "OpenSansRegular";
    public const string SecondaryFontFile = "OpenSans-Semibold.ttf";
    public const string SecondaryFontAlias = "OpenSansSemibold";
}
