namespace Client
{
    /// <summary>Types of zone.</summary>
    public enum ZoneType
    {
        /// <summary>Walkable floor tile.</summary>
        Walkable,

        /// <summary>Solid wall blocking movement.</summary>
        Wall,

        /// <summary>Door that can be opened/closed.</summary>
        Door,

        /// <summary>Warp point to another map.</summary>
        Warp,

        /// <summary>Circular wall from interior editor.</summary>
        CircleWall,

        /// <summary>Circle bounds wall from interior editor.</summary>
        CircleBoundsWall,

        /// <summary>NPC spawn point.</summary>
        NPC,
    }
}
