/*
 * Holds the client's map model: entities with a precise position and a tile position, zones shaped
 * as rectangles or circles, and a static manager that parses server map payloads into a per-map
 * cache. SetServerMapData turns each row into a MapZone, sorts it into zones or beacons, caches
 * the result under the lowercased map name, and reloads the map if it is the current one. LoadMap
 * copies the cached lists into the shared static Zones and Beacons. CheckCollision, EdgeWallSound
 * and the name helpers then read those lists, with later rows taking precedence where zones
 * overlap.
 */
using Client.Scripts;

namespace Client
{

    /// <summary>
    /// An entity on the map. The X and Y setters also reset the precise position, which drops any
    /// fractional offset. The PX and PY setters leave X and Y alone, so SetPrecise is the way to
    /// change both together.
    /// </summary>
    public class MapEntity
    {
        private int _x, _y;
        // World positions are kept as double so movement integrates continuously;
        // X/Y hold the rounded tile position of PX/PY.
        private double _px, _py;
        private int _z;
        private int _level;
        private bool _isEnemy;
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = Loc.TypePlayer;
        public int X
        {
            get { return _x; }
            // Assigning a tile snaps the precise coordinate to it, so after X = 3 a previous PX of
            // 3.4 becomes 3.
            set { _x = value; _px = value; }
        }
        public int Y
        {
            get { return _y; }
            set { _y = value; _py = value; }
        }
        public double PX
        {
            get { return _px; }
            // Only the precise value changes here; X keeps its previous tile until SetPrecise or
            // the X setter runs.
            set { _px = value; }
        }
        public double PY
        {
            get { return _py; }
            set { _py = value; }
        }

        /// <summary>Set both the precise position and its rounded tile position together.</summary>
        public void SetPrecise(double px, double py)
        {
            // AwayFromZero turns 2.5 into 3 and -2.5 into -3, where the default banker's rounding
            // would give 2 and -2.
            _x = (int)Math.Round(px, MidpointRounding.AwayFromZero);
            _y = (int)Math.Round(py, MidpointRounding.AwayFromZero);
            _px = px; _py = py;
        }
        public int Z
        {
            get { return _z; }
            set { _z = value; }
        }
        public int Level
        {
            get { return _level; }
            set { _level = value; }
        }
        public int HpPct { get; set; } = 100;
        public string NameColor { get; set; } = Loc.ColorGreen;
        public string ClassName { get; set; } = Loc.Empty;
        public string Gender { get; set; } = Loc.Empty;
        public bool IsEnemy
        {
            get { return _isEnemy; }
            set { _isEnemy = value; }
        }
        /// <summary>Non-zero when the entity has ground audio (MainPage.CheckGroundAudio).</summary>
        public int Data1 { get; set; }
    }

    /// <summary>
    /// A region covering a range of floors, shaped either as an inclusive rectangle or as a circle.
    /// It also carries sound settings, a warp target, a lock number and beacon settings.
    /// </summary>
    public class MapZone
    {
        private string _name;
        private int _minX, _maxX, _minY, _maxY, _minZ, _maxZ;
        private ZoneType _type;
        private int _targetX, _targetY, _targetZ;
        private int _cx, _cy, _r;
        private int _lock;
        /// <summary>
        /// Defaults to 100, and the parser also falls back to 100 when the pitch column is blank.
        /// </summary>
        private int _beaconPitch = 100;

        public string Name { get { return _name; } set { _name = value; } }
        public int MinX { get { return _minX; } set { _minX = value; } }
        public int MaxX { get { return _maxX; } set { _maxX = value; } }
        public int MinY { get { return _minY; } set { _minY = value; } }
        public int MaxY { get { return _maxY; } set { _maxY = value; } }
        public int MinZ { get { return _minZ; } set { _minZ = value; } }
        public int MaxZ { get { return _maxZ; } set { _maxZ = value; } }

        public string FootstepSound { get; set; } = Loc.Empty;
        public string WallSound { get; set; } = Loc.Empty;
        public string DoorSound { get; set; } = Loc.Empty;
        public string AmbienceDay { get; set; } = Loc.Empty;
        public string AmbienceNight { get; set; } = Loc.Empty;

        public ZoneType Type
        {
            get { return _type; }
            set { _type = value; }
        }
        public string TargetMap { get; set; } = Loc.Empty;
        public int TargetX { get { return _targetX; } set { _targetX = value; } }
        public int TargetY { get { return _targetY; } set { _targetY = value; } }
        public int TargetZ { get { return _targetZ; } set { _targetZ = value; } }
        public bool IsCircle { get; set; } = false; // If true, use circle shape
        public int CX { get { return _cx; } set { _cx = value; } }
        public int CY { get { return _cy; } set { _cy = value; } }
        public int R { get { return _r; } set { _r = value; } }
        public int Lock { get { return _lock; } set { _lock = value; } } // 0 = open, n>0 = requires lock #n

        public string BeaconSound { get; set; } = Loc.Empty;
        public int BeaconRange { get; set; } = 0;
        public int BeaconPitch
        {
            get { return _beaconPitch; }
            set { _beaconPitch = value; }
        }

        // Bilingual display names from the optional last two columns; empty when absent.
        public string NameTh { get; set; } = Loc.Empty;
        public string NameEn { get; set; } = Loc.Empty;

        public bool Contains(int x, int y, int z)
        {
            // The floor range is checked first for both shapes, so a zone outside the given z
            // never matches.
            if (z < MinZ || z > MaxZ) return false;

            if (!IsCircle)
            {
                return x >= MinX && x <= MaxX &&
                       y >= MinY && y <= MaxY;
            }

            // The squared distances use long so that large offsets or radii cannot overflow int.
            // For example, with centre (10,10), R 5 and point (13,14), 9 + 16 = 25 <= 25, so the
            // point is inside.
            long dx = x - CX;
            long dy = y - CY;
            bool inside = (dx * dx + dy * dy <= (long)R * R);
            // A CircleBoundsWall inverts the test, so it matches every point outside the circle on
            // its floors.
            return Type == ZoneType.CircleBoundsWall ? !inside : inside;
        }

        /// <summary>
        /// The bounds are stored as given and not swapped, so x1 must be &lt;= x2 (and likewise for
        /// y and z) or the rectangle test never matches.
        /// </summary>
        public MapZone(string name, int x1, int x2, int y1, int y2, int z1, int z2, ZoneType type)
        {
            Name = name;
            MinX = x1; MaxX = x2;
            MinY = y1; MaxY = y2;
            MinZ = z1; MaxZ = z2;
            Type = type;
        }
    }

    public static class MapManager
    {
        /// <summary>
        /// Always holds a lowercased name, because LoadMap lowercases it and SetServerMapData
        /// compares it against a lowercased name.
        /// </summary>
        public static string CurrentMapName = Loc.Empty;
        /// <summary>
        /// Refilled from the cache by LoadMap, so anything added here directly is lost on the next
        /// load.
        /// </summary>
        public static List<MapZone> Zones = new List<MapZone>();
        public static List<MapZone> Beacons = new List<MapZone>();
        /// <summary>
        /// Lock numbers the player holds; IsLockedWarp checks zone locks against this set.
        /// </summary>
        public static HashSet<int> UnlockedZones = new HashSet<int>();
        private class CachedMap { public string Version = Loc.Empty; public int Width; public int Height; public List<MapZone> Zones = new List<MapZone>(); public List<MapZone> Beacons = new List<MapZone>(); }

        /// <summary>
        /// Keys are written lowercased, and the comparer also ignores case on lookup.
        /// </summary>
        private static readonly Dictionary<string, CachedMap> _serverMapCache = new Dictionary<string, CachedMap>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null zones, non-warp zones and zones with lock 0 or below all return false.
        /// </summary>
        public static bool IsLockedWarp(MapZone zone)
        {
            return zone != null && zone.Type == ZoneType.Warp &&
                   zone.Lock > 0 && !UnlockedZones.Contains(zone.Lock);
        }


        public static void SetServerMapData(string mapName, string version, int width, int height, string payload)
        {
            CachedMap map = new CachedMap { Version = version, Width = width, Height = height };

            // Empty entries are dropped, so a trailing ';' adds no row.
            string[] rows = payload.Split(';', StringSplitOptions.RemoveEmptyEntries);
            foreach (var row in rows)
            {
                string[] p = row.Split(',');
                // Rows with fewer than 24 columns are skipped silently. Columns: 0 z, 1 name, 2
                // type, 3 shape, 4 to 7 x1,x2,y1,y2, 8 to 10 circle centre and radius, 11 to 15
                // sounds, 16 to 18 beacon sound, range and pitch, 19 to 22 warp target, 23 lock,
                // and 24 and 25 optional names.
                if (p.Length >= 24)
                {
                    // SafeInt turns an unparseable number into 0 rather than rejecting the row.
                    int z = SafeInt(p[0]);
                    // The type is trimmed and lowercased before matching, so only lowercase Loc
                    // constants can match it.
                    string rawT = p[2].Trim().ToLower();

                    ZoneType t;
                    bool isZ23 = false;

                    // Unrecognised types are walkable and go to the beacon list.
                    switch (rawT)
                    {
                        case Loc.CMDWALKABLE:      t = ZoneType.Walkable;          break;
                        case Loc.CMDWALL:          t = ZoneType.Wall;              break;
                        case Loc.CMDDOOR:          t = ZoneType.Door;              break;
                        case Loc.TypeWarp:         t = ZoneType.Warp;              break;
                        case Loc.TypeCircleWall:   t = ZoneType.CircleWall;        break;
                        case Loc.TypeCircleBound:  t = ZoneType.CircleBoundsWall;  break;
                        case Loc.CMDNPC:           t = ZoneType.NPC;               break;
                        default:                   t = ZoneType.Walkable; isZ23 = true; break;
                    }

                    // MinZ and MaxZ both take column 0, so each row covers a single floor. Text
                    // columns such as the name and sounds are kept untrimmed.
                    var zone = new MapZone(p[1], SafeInt(p[4]), SafeInt(p[5]), SafeInt(p[6]), SafeInt(p[7]), z, z, t)
                    {
                        IsCircle = (p[3].Trim().ToLower() == Loc.TypeCircle),
                        CX = SafeInt(p[8]),
                        CY = SafeInt(p[9]),
                        R = SafeInt(p[10]),
                        FootstepSound = p[11],
                        WallSound = p[12],
                        DoorSound = p[13],
                        AmbienceDay = p[14],
                        AmbienceNight = p[15],
                        BeaconSound = p[16],
                        BeaconRange = SafeInt(p[17]),
                        BeaconPitch = (p[18].Length > 0) ? SafeInt(p[18]) : 100,
                        TargetMap = p[19],
                        TargetX = SafeInt(p[20]),
                        TargetY = SafeInt(p[21]),
                        TargetZ = SafeInt(p[22]),
                        Lock = SafeInt(p[23]),
                        NameTh = (p.Length > 24) ? p[24] : Loc.Empty,
                        NameEn = (p.Length > 25) ? p[25] : Loc.Empty
                    };

                    // Rows flagged by isZ23 go only to Beacons, so CheckCollision and
                    // EdgeWallSound never see them.
                    if (isZ23)
                    {
                        map.Beacons.Add(zone);
                    }
                    else
                    {
                        map.Zones.Add(zone);
                    }
                }
            }

            // Map names stay case-insensitive.
            _serverMapCache[mapName.ToLower()] = map;

            // The live lists are replaced only when this map is already current; otherwise the
            // data waits in the cache for LoadMap.
            if (CurrentMapName == mapName.ToLower())
            {
                LoadMap(mapName);
            }
        }

        /// <summary>
        /// Localized display name for a zone.
        /// </summary>
        public static string ZoneDisplayName(MapZone zone)
        {
            if (zone == null) return LangManager.Get(Loc.DefaultMapName);
            string loc = LangManager.Get(zone.Name);
            // Fast path: the zone name is a key with a localized string.
            if (loc != zone.Name) return loc;

            // Fall back to the bilingual columns, preferring the active language.
            string bilingual = (LangManager.CurrentLang == Loc.LangTh) ? zone.NameTh : zone.NameEn;
            // If the preferred language's column is empty, English is tried and then Thai. For
            // example, with Thai active, an empty NameTh and NameEn set to "Hall", the result is
            // "Hall".
            if (string.IsNullOrEmpty(bilingual)) bilingual = string.IsNullOrEmpty(zone.NameEn) ? zone.NameTh : zone.NameEn;
            if (!string.IsNullOrEmpty(bilingual)) return bilingual;

            // No authored name: report it once and fall back to a generic name by type.
            if (_missingNames.Add(zone.Name))
                Console.WriteLine($"[Map] tab name '{zone.Name}' has no localized string");
            // NPC and Walkable zones, including beacon-derived ones, fall to the default floor
            // name.
            switch (zone.Type)
            {
                case ZoneType.Wall:
                case ZoneType.CircleWall:
                case ZoneType.CircleBoundsWall:
                    return LangManager.Get(Loc.DefaultWall);
                case ZoneType.Door:
                    return LangManager.Get(Loc.DefaultDoor);
                case ZoneType.Warp:
                    return LangManager.Get(Loc.DefaultWarp);
                default:
                    return LangManager.Get(Loc.DefaultFloor);
            }
        }

        // Names already reported as missing, so each is logged once.
        private static readonly HashSet<string> _missingNames = new();

        /// <summary>
        /// True when zones start on at least two distinct floors: after Distinct, Skip(1).Any()
        /// needs a second value. Beacons and MaxZ are not considered.
        /// </summary>
        public static bool IsMultiFloorMap => Zones.Select((z) => z.MinZ).Distinct().Skip(1).Any();

        public static string LocationAnnouncement(int z)
        {
            // The map name is looked up with Loc.MapPrefix plus the lowercased current map name.
            // The floor number is shown only on multi-floor maps.
            string mapName = LangManager.Get(Loc.MapPrefix + CurrentMapName);
            return IsMultiFloorMap
                ? string.Format(LangManager.Get(Loc.LocationFloor), mapName, z)
                : string.Format(LangManager.Get(Loc.LocationSingle), mapName);
        }

        private static int SafeInt(string val)
        {
            // Null, blank, non-numeric and out-of-range strings all yield 0.
            return int.TryParse(val?.Trim(), out int result) ? result : 0;
        }

        /// <summary>
        /// Stays at 500 until server data for the map arrives; EdgeWallSound uses these values to
        /// recognise the map edges.
        /// </summary>
        public static int MapWidth { get; private set; } = 500;
        public static int MapHeight { get; private set; } = 500;

        public static void LoadMap(string mapName)
        {
            // Clearing before the lookup means a map without cached data leaves no zones from the
            // previous map. Collision then finds nothing until SetServerMapData supplies the data
            // and reloads.
            Zones.Clear();
            CurrentMapName = mapName.ToLower();
            Beacons.Clear();

            if (_serverMapCache.TryGetValue(CurrentMapName, out CachedMap cached))
            {
                MapWidth = cached.Width;
                MapHeight = cached.Height;
                // The MapZone objects are shared with the cache, so changes to them carry over
                // when the same map is loaded again.
                Zones.AddRange(cached.Zones);
                Beacons.AddRange(cached.Beacons);
                return;
            }

            MapWidth = 500;
            MapHeight = 500;
            Console.WriteLine($"[Map] Waiting for server map data: {mapName}");
        }

        /// <summary>
        /// Check if the move target is crossing a wall edge (boundary between two tiles).
        /// Returns the wall sound if a wall edge is detected, or empty string if not.
        /// </summary>
        public static string EdgeWallSound(int x, int y, int z)
        {
            // Check if the target tile is a wall
            var wz = CheckCollision(x, y, z);
            // Only the topmost zone at the tile counts here, and only if it is a plain Wall with a
            // sound. CircleWall and CircleBoundsWall hits fall through to the edge scan, which
            // skips circles.
            if (wz != null && wz.Type == ZoneType.Wall && !string.IsNullOrEmpty(wz.WallSound))
                return wz.WallSound;

            // Check if the target tile is adjacent to a wall edge
            foreach (var zone in Zones)
            {
                if (zone.Type != ZoneType.Wall || zone.IsCircle) continue;
                if (string.IsNullOrEmpty(zone.WallSound)) continue;
                if (z < zone.MinZ || z > zone.MaxZ) continue;

                // Left/right edge: a one-column wall at x <= 1 or x >= MapWidth
                bool isLeftRightEdge = (zone.MinX == zone.MaxX) && (zone.MinX <= 1 || zone.MinX >= MapWidth);
                // Top/bottom edge: a one-row wall at y <= 1 or y >= MapHeight
                bool isTopBottomEdge = (zone.MinY == zone.MaxY) && (zone.MinY <= 1 || zone.MinY >= MapHeight);

                // The first matching edge zone in list order that lies next to (x, y) wins.
                if ((isLeftRightEdge || isTopBottomEdge) && x >= zone.MinX - 1 && x <= zone.MaxX + 1 && y >= zone.MinY - 1 && y <= zone.MaxY + 1)
                    return zone.WallSound;
            }

            return Loc.Empty;
        }

        /// <summary>
        /// The scan runs from last to first, so the last matching payload row wins over earlier
        /// overlapping ones; a door row after a wall row on the same tile returns the door. It
        /// returns null when nothing matches, including before any map data has loaded.
        /// </summary>
        public static MapZone CheckCollision(int x, int y, int z)
        {
            for (int i = Zones.Count - 1; i >= 0; i--)
            {
                var zone = Zones[i];
                if (zone.Contains(x, y, z))
                    return zone;
            }
            return null;
        }
    }
}
