/*
 * Keeps the local player's position, facing and stats as shared static state and turns input into
 * single-tile steps. A timer polls held keys at the step interval, and move commands call in
 * directly; both reserve a time slot under a lock before calling Move. Move checks the target tile
 * against map bounds and collision zones, tries a one-axis slide when a diagonal step is blocked,
 * and commits or rejects the step. After a committed step it refreshes the audio listener, NPC
 * voices, zone ambience and announcements, then sends the position to the server. Spawn and
 * SyncPosition set coordinates directly, without any collision test.
 */
using System.Timers;
using System.Numerics;
using Windows.System;

namespace Client;

public static class PlayerController
{
    /// <summary>
    /// Whole-tile coordinates. Inside this class only Move, Spawn and SyncPosition write them.
    /// </summary>
    public static int X { get; private set; } = 0;
    public static int Y { get; private set; } = 0;
    public static int Z { get; private set; } = 0;
    /// <summary>
    /// Fractional position fed to the audio listener and the position packet. Move resets it to the
    /// current tile before each step.
    /// </summary>
    public static double PosX { get; private set; } = 0;
    public static double PosY { get; private set; } = 0;

    public static string CharName { get; set; } = c.fx.bpn();
    public static string ClassName { get; set; } = c.fx.bpn();
    public static int Level { get; set; } = 1;

    public static int Hp { get; set; } = 0;
    public static int MaxHp { get; set; } = 0;
    public static int Mp { get; set; } = 0;
    public static int MaxMp { get; set; } = 0;
    public static int Sp { get; set; } = 0;
    public static int MaxSp { get; set; } = 0;
    public static long Exp { get; set; } = 0;
    public static long MaxExp { get; set; } = 100;
    public static int StatusPoints { get; set; } = 0;

    public static int Pow { get; set; } = 0;
    public static int Dex { get; set; } = 0;
    public static int Int { get; set; } = 0;
    public static int Vit { get; set; } = 0;
    public static int Stm { get; set; } = 0;

    public static int MinAtk { get; set; } = 0;
    public static int MaxAtk { get; set; } = 0;
    public static int Def { get; set; } = 0;
    public static int Mdef { get; set; } = 0;
    public static int Acc { get; set; } = 0;
    public static int Eva { get; set; } = 0;

    public static int ResHeat { get; set; } = 0;
    public static int ResCold { get; set; } = 0;
    public static int ResElectric { get; set; } = 0;
    public static int ResChemical { get; set; } = 0;

    public static int Karma { get; set; } = 0;
    public static int MinMatk { get; set; } = 0;
    public static int MaxMatk { get; set; } = 0;
    public static string CritPct { get; set; } = c.fx.bvx();
    public static string CritDefPct { get; set; } = c.fx.bvs();
    public static string ArmorPenPct { get; set; } = c.fx.bvs();

    public static int ResStatus { get; set; } = 0;

    public static bool PkMode { get; set; } = false;
    public static string NameColor { get; set; } = c.fx.cjr();

    public static string Faction { get; set; } = c.fx.bpn();
    public static string Gender { get; set; } = c.fx.bpn();
    public static string PlayerId { get; set; } = c.fx.bpn();

    public static long Coins { get; set; } = 0;
    public static long Gold { get; set; } = 0;

    public static string FacingDirection { get; set; } = c.fx.fbb();
    public static float FacingAngle { get; set; } = 0.0f;

    /// <summary>
    /// Zone of the last committed step. Move compares it by reference, so ambience and the spoken
    /// zone name change only when a different zone object is entered.
    /// </summary>
    private static MapZone? _lastZone = null;

    public static bool IsNight { get; private set; } = false;

    

    

    public static void SetDayPhase(string phase)
    {
        // Any phase other than c.fx.fal() counts as day. The comparison is ordinal and
        // case-sensitive.
        IsNight = phase == c.fx.fal();
        // The ambience is re-selected for the zone already occupied, so a day/night change takes
        // effect without a step, also after the server moved the player or resent the map.
        UpdateZoneAmbience(MapManager.CheckCollision(X, Y, Z));
    }

    // Ambience loop for the zone the player currently stands in. Transitions between looping, so
    // only one bed plays at a time: walking from one zone into another swaps the wind/river loop.
    private static string _currentAmbience = c.fx.bpn();

    /// <summary>
    /// Stops the running loop and forgets the zone. The next committed step onto a non-null zone
    /// therefore counts as a zone change, restarting ambience and announcing the zone.
    /// </summary>
    public static void ResetZoneAmbienceState()
    {
        if (!string.IsNullOrEmpty(_currentAmbience)) AudioManager.StopSound(_currentAmbience);
        _currentAmbience = c.fx.bpn();
        _lastZone = null;
    }

    public static void UpdateZoneAmbience(MapZone? zone)
    {
        // The night loop is used only when it is night and the zone defines one; otherwise the day
        // loop plays. A null zone maps to c.fx.bpn().
        string desired = zone == null
            ? c.fx.bpn()
            : (IsNight && !string.IsNullOrEmpty(zone.AmbienceNight) ? zone.AmbienceNight : zone.AmbienceDay);
        // Returning early when the loop is unchanged keeps the same loop from restarting on every
        // step within a zone.
        if (desired == _currentAmbience) return;

        if (!string.IsNullOrEmpty(_currentAmbience))
            AudioManager.StopSound(_currentAmbience);

        _currentAmbience = desired;

        // A code without '/' gets the c.fx.fam() prefix; a code containing '/' is passed to Play2D
        // as it is.
        if (!string.IsNullOrEmpty(desired))
            AudioManager.Play2D(
                desired.Contains('/') ? desired : c.fx.fam() + desired,
                0.6f,
                loop: true,
                SoundGroup.Ambience);
    }

    /// <summary>
    /// Raised at the end of every Move, whether the step succeeded or not, with a null sender. It
    /// runs on whichever thread called Move.
    /// </summary>
    public static event EventHandler<MoveResult>? OnPlayerStepped;

    /// <summary>
    /// StepDelayMs divides the 250 ms interval by this value, floored at 0.1. For example, 2.0
    /// gives 125 ms, and 0 or any negative value gives 2500 ms.
    /// </summary>
    public static double SpeedMultiplier { get; set; } = 1.0;

    public static double StepDelayMs(int dx, int dy) { return MoveIntervalMs / Math.Max(0.1, SpeedMultiplier); }

    /// <summary>
    /// Earliest time the next step may start. Both the timer thread and the UI thread write it, so
    /// every write happens under _moveLock.
    /// </summary>
    private static DateTime _lastMoveTime = DateTime.MinValue;
    private static readonly object _moveLock = new();

    private const float NpcVoiceVolume = 1f, NpcVoiceRefDistance = 3f, NpcVoiceMaxDistance = 25f;

    private static bool CanQueueMove()
    {
        // A step is allowed once the current time is within 20 ms of the reserved time. For
        // example, with a slot reserved 250 ms ahead, a check 235 ms later passes because 235 + 20
        // ≥ 250.
        return DateTime.Now.AddMilliseconds(20) >= _lastMoveTime;
    }

    private static bool TryReserveMove(double delayMs)
    {
        // The check and the new reservation happen inside one lock, so two callers cannot both
        // claim the same slot.
        lock (_moveLock)
        {
            if (!CanQueueMove()) return false;
            _lastMoveTime = DateTime.Now.AddMilliseconds(delayMs);
            return true;
        }
    }

    /// <summary>
    /// Reserves without checking. AutoStep uses this, so walker steps always proceed and push later
    /// key and command steps back.
    /// </summary>
    private static void ReserveMove(double delayMs)
    {
        lock (_moveLock)
        {
            _lastMoveTime = DateTime.Now.AddMilliseconds(delayMs);
        }
    }

    /// <summary>
    /// Built once for every map. Per-map logic filters the list through IsOnCurrentMap.
    /// </summary>
    public static List<NPCProximity> NPCs { get; } = NpcVoiceCatalog.Build();

    /// <summary>
    /// Whether a creature may be attacked: not a pet (its name carries the pet prefix) and not one
    /// of the current map's NPCs.
    /// </summary>
    public static bool IsHostile(string name)
    {
        if (string.IsNullOrEmpty(name) || name.StartsWith(c.fx.bzt(), StringComparison.OrdinalIgnoreCase)) return false;
        // Only NPCs on the current map and level are matched, so a name shared with an NPC
        // elsewhere still counts as hostile.
        return !NPCs.Any(npc => IsOnCurrentMap(npc) && string.Equals(npc.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// All three voice lines are stopped before a new one plays, so an NPC's lines never overlap.
    /// </summary>
    private static void StopNpcSounds(NPCProximity npc)
    {
        if (!string.IsNullOrEmpty(npc.GreetSound)) AudioManager.StopSound(npc.GreetSound);
        if (!string.IsNullOrEmpty(npc.InteractSound)) AudioManager.StopSound(npc.InteractSound);
        if (!string.IsNullOrEmpty(npc.FarewellSound)) AudioManager.StopSound(npc.FarewellSound);
    }

    /// <summary>
    /// Clearing HasInitialized makes the next proximity pass re-seed the inside/outside state. NPCs
    /// already in range are greeted, and no farewell plays for anyone.
    /// </summary>
    public static void ResetNpcProximity()
    {
        foreach (var npc in NPCs)
        {
            StopNpcSounds(npc);
            npc.IsInsideRadius = false;
            npc.HasInitialized = false;
        }
    }

    private static bool IsOnCurrentMap(NPCProximity npc)
    {
        // The map name matches case-insensitively, and the level must match exactly.
        return npc.Z == Z && string.Equals(npc.Map, MapManager.CurrentMapName, StringComparison.OrdinalIgnoreCase);
    }

    private static string _npcMapPrimed = c.fx.bpn();
    private static void PreloadNpcSounds()
    {
        string map = MapManager.CurrentMapName;
        // The map is marked as primed before loading starts, so loading runs once per map change
        // instead of once per step.
        if (string.Equals(map, _npcMapPrimed, StringComparison.OrdinalIgnoreCase)) return;
        _npcMapPrimed = map;
        var codes = NPCs.Where(n => string.Equals(n.Map, map, StringComparison.OrdinalIgnoreCase))
            .SelectMany(n => new[] { n.GreetSound, n.FarewellSound, n.InteractSound })
            .Where(s => !string.IsNullOrEmpty(s)).ToList();
        // The background task loads sounds one after another and does not block the step. Any
        // exception ends the task without being reported.
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var code in codes)
                    await AudioManager.LoadSoundAsync(code);
            }
            catch { }
        });
    }

    /// <summary>
    /// Distance is Euclidean in tiles, rounded, against a radius of 5. For example, an offset of
    /// (3,4) gives 5 (inside), and (4,4) gives 5.66, which rounds to 6 (outside).
    /// </summary>
    private static void UpdateNpcProximity()
    {
        PreloadNpcSounds();
        foreach (var npc in NPCs)
        {
            if (!IsOnCurrentMap(npc)) continue;
            double distance = Math.Sqrt(Math.Pow(X - npc.X, 2) + Math.Pow(Y - npc.Y, 2));
            // The first pass after a reset only records the state; it greets if the player is
            // inside and never plays a farewell.
            if (!npc.HasInitialized)
            {
                npc.IsInsideRadius = Math.Round(distance) <= 5;
                if (npc.IsInsideRadius)
                {
                    StopNpcSounds(npc);
                    AudioManager.Play3D(npc.GreetSound, new Vector3(npc.X, npc.Y, 0f), NpcVoiceVolume, NpcVoiceRefDistance, NpcVoiceMaxDistance, loop: false, falloff: DistanceFalloff.Linear);
                }
                npc.HasInitialized = true;
                continue;
            }
            // After the first pass, a voice line plays only when the inside/outside state flips.
            // Standing still in range does not repeat the greeting.
            if (Math.Round(distance) <= 5 && !npc.IsInsideRadius)
            {
                npc.IsInsideRadius = true;
                StopNpcSounds(npc);
                AudioManager.Play3D(npc.GreetSound, new Vector3(npc.X, npc.Y, 0f), NpcVoiceVolume, NpcVoiceRefDistance, NpcVoiceMaxDistance, loop: false, falloff: DistanceFalloff.Linear);
            }
            else if (Math.Round(distance) > 5 && npc.IsInsideRadius)
            {
                npc.IsInsideRadius = false;
                StopNpcSounds(npc);
                AudioManager.Play3D(npc.FarewellSound, new Vector3(npc.X, npc.Y, 0f), NpcVoiceVolume, NpcVoiceRefDistance, NpcVoiceMaxDistance, loop: false, falloff: DistanceFalloff.Linear);
            }
        }
    }
    /// <summary>
    /// A System.Timers.Timer raises Elapsed on a thread-pool thread. ProcessHeldKeys therefore
    /// hands Move to the main thread.
    /// </summary>
    private static System.Timers.Timer? _moveTimer;
    private static DateTime _lastHeldStepTime = DateTime.MinValue;
    private const double MoveIntervalMs = 250;

    public static void Initialize()
    {
        // The timer starts at the base interval; ProcessHeldKeys later sets it to each step's
        // delay.
        _moveTimer = new System.Timers.Timer(MoveIntervalMs);
        _moveTimer.Elapsed += (s, e) => ProcessHeldKeys();
        _moveTimer.Start();
    }

    public static void ForceImmediateMoveCheck()
    {
        // Lets a caller poll the keys at once instead of waiting for the next tick.
        // ProcessHeldKeys still reserves the slot itself.
        if (CanQueueMove()) ProcessHeldKeys();
    }

    private static void ProcessHeldKeys()
    {
        // Keys are read only in game mode; otherwise the tick does nothing.
        if (!InputManager.IsGameMode) return;

        var keys = InputManager.ActiveKeys;

        int totalDx = 0;
        int totalDy = 0;

        // Movement keys act relative to facing: forward is the facing angle, back adds 180, left
        // subtracts 90 and right adds 90.
        if (keys.Contains(VirtualKey.W) || keys.Contains(VirtualKey.Up))
        {
            var dir = GetDirectionVector(FacingAngle);
            totalDx += dir.dx;
            totalDy += dir.dy;
        }
        if (keys.Contains(VirtualKey.S) || keys.Contains(VirtualKey.Down))
        {
            var dir = GetDirectionVector(FacingAngle + 180);
            totalDx += dir.dx;
            totalDy += dir.dy;
        }
        if (keys.Contains(VirtualKey.A) || keys.Contains(VirtualKey.Left))
        {
            var dir = GetDirectionVector(FacingAngle - 90);
            totalDx += dir.dx;
            totalDy += dir.dy;
        }
        if (keys.Contains(VirtualKey.D) || keys.Contains(VirtualKey.Right))
        {
            var dir = GetDirectionVector(FacingAngle + 90);
            totalDx += dir.dx;
            totalDy += dir.dy;
        }

        // Summed vectors are clamped per axis. Facing 0, W+D gives (0,1)+(1,0) = (1,1). Facing 45,
        // W gives (1,1) and D gives (1,-1), so the sum (2,0) clamps to (1,0). W+S cancels to no
        // step.
        int dx = Math.Clamp(totalDx, -1, 1);
        int dy = Math.Clamp(totalDy, -1, 1);

        if (dx != 0 || dy != 0)
        {
            double delayMs = StepDelayMs(dx, dy);
            if (!TryReserveMove(delayMs))
            {
                // An auto-walk reserves the slot on every step: the held key stops it, and steps once the slot frees.
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => MainPage.Instance?.OnManualControlDuringAutoWalk());
                return;
            }

            // Matching the timer interval to the delay makes held-key repeats follow
            // SpeedMultiplier.
            if (_moveTimer != null)
                _moveTimer.Interval = delayMs;
            _lastHeldStepTime = DateTime.Now;

            // Move runs on the main thread, so position changes from held keys happen there.
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => {
                MainPage.Instance?.OnManualControlDuringAutoWalk();
                PlayerController.Move(dx, dy);
            });
        }
    }

    public static void UpdateAudioListener()
    {
        // Uses the fractional position, the level and the facing angle, so 3D sounds pan relative
        // to where the player looks.
        AudioManager.UpdateListener(new Vector3((float)PosX, (float)PosY, Z), FacingAngle);
    }

    public static string GetFacingDirectionString()
    {
        // The angle is first normalized into [0,360), so -90 becomes 270. Eight 45° sectors are
        // centred on multiples of 45.
        float a = (FacingAngle % 360 + 360) % 360;

        if (a >= 337.5f || a < 22.5f) return c.fx.fan();
        if (a >= 22.5f && a < 67.5f) return c.fx.fao();
        if (a >= 67.5f && a < 112.5f) return c.fx.fap();
        if (a >= 112.5f && a < 157.5f) return c.fx.faq();
        if (a >= 157.5f && a < 202.5f) return c.fx.far();
        if (a >= 202.5f && a < 247.5f) return c.fx.fas();
        if (a >= 247.5f && a < 292.5f) return c.fx.fat();

        return c.fx.fau();
    }

    public static void Spawn(int x, int y, int z)
    {
        // Places the player without any collision test.
        X = x; Y = y; Z = z;
        PosX = x;
        PosY = y;
        UpdateAudioListener();

        foreach (var npc in NPCs)
        {
            // Resetting every NPC lets the greeting reflect the new spot without playing farewells
            // from the old one.
            npc.HasInitialized = false;
        }

        UpdateNpcProximity();

        var zone = MapManager.CheckCollision(X, Y, Z);
        // Storing the zone here stops the first step within the same zone from announcing it a
        // second time.
        _lastZone = zone;
        if (zone != null && !string.IsNullOrEmpty(zone.Name))
            ScreenReader.Announce(MapManager.ZoneDisplayName(zone));

        SendPosition();
    }

    /// <summary>
    /// Position sequence number, set only through SyncPosition and echoed in every position packet.
    /// This class never increments it.
    /// </summary>
    private static int _moveSeq;

    public static void SyncPosition(int x, int y, int z, int posSeq = -1)
    {
        X = x; Y = y; Z = z;
        PosX = x;
        PosY = y;
        // A negative posSeq, the default, leaves the sequence unchanged. SyncPosition neither
        // sends a position nor updates the zone or ambience.
        if (posSeq >= 0) Volatile.Write(ref _moveSeq, posSeq);
        UpdateAudioListener();

        UpdateNpcProximity();
    }

    public static (double dx, double dy) GetHeadingVector(float angle)
    {
        // Compass convention: 0° points to +Y and 90° to +X, so x uses sine and y uses cosine. For
        // example, 90° gives about (1, 0).
        double rad = angle * Math.PI / 180.0;
        return (Math.Sin(rad), Math.Cos(rad));
    }

    public static (int dx, int dy) GetDirectionVector(float angle)
    {
        // Same normalization and sectors as GetFacingDirectionString. For example, 30 gives (1,1)
        // and -90 → 270 gives (-1,0).
        float a = (angle % 360 + 360) % 360;

        if (a >= 337.5f || a < 22.5f) return (0, 1);
        if (a >= 22.5f && a < 67.5f) return (1, 1);
        if (a >= 67.5f && a < 112.5f) return (1, 0);
        if (a >= 112.5f && a < 157.5f) return (1, -1);
        if (a >= 157.5f && a < 202.5f) return (0, -1);
        if (a >= 202.5f && a < 247.5f) return (-1, -1);
        if (a >= 247.5f && a < 292.5f) return (-1, 0);

        // Reached only for the 292.5–337.5 sector.
        return (-1, 1);
    }

    public static void HandleMoveCommand(object? sender, string direction)
    {
        int dx = 0, dy = 0;

        // Unlike held keys, this runs on the caller's thread and moves at once.
        if (direction == c.fx.cta())
        {
            var vec = GetDirectionVector(FacingAngle);
            dx = vec.dx;
            dy = vec.dy;
        }
        else if (direction == c.fx.csz())
        {
            var vec = GetDirectionVector(FacingAngle + 180);
            dx = vec.dx;
            dy = vec.dy;
        }
        else if (direction == c.fx.csy())
        {
            var vec = GetDirectionVector(FacingAngle - 90);
            dx = vec.dx;
            dy = vec.dy;
        }
        else if (direction == c.fx.cst())
        {
            var vec = GetDirectionVector(FacingAngle + 90);
            dx = vec.dx;
            dy = vec.dy;
        }

        // An unrecognized direction leaves (0,0). No slot is reserved, but Move(0,0) still
        // rechecks the current tile, raises OnPlayerStepped and, if the tile does not block, sends
        // the position again.
        if (dx != 0 || dy != 0)
        {
            double delayMs = StepDelayMs(dx, dy);
            if (!TryReserveMove(delayMs))
                return;
        }

        if (dx != 0 || dy != 0)
            MainPage.Instance?.OnManualControlDuringAutoWalk();

        UpdateAudioListener();
        Move(dx, dy);
    }

    public static bool AutoStep(int dx, int dy)
    {
        int fromX = X, fromY = Y;
        // The reservation is unconditional, so the walker is never refused a slot. The return
        // value is false for a blocked step; a wall slide counts as moved.
        ReserveMove(StepDelayMs(dx, dy));
        PosX = X;
        PosY = Y;
        Move(dx, dy);
        return X != fromX || Y != fromY;
    }

    // Blocking/terrain test for the walker; mirrors the move resolution: off-map, wall or NPC
    // tiles and warps are not walkable.
    public static bool IsPathWalkable(int x, int y)
    {
        // Unlike Move, this treats every warp as unwalkable, locked or not, and also rejects tiles
        // with no zone.
        if (x < 1 || x > MapManager.MapWidth || y < 1 || y > MapManager.MapHeight) return false;
        var z = MapManager.CheckCollision(x, y, Z);
        if (z == null) return false;
        return z.Type != ZoneType.Wall && z.Type != ZoneType.CircleWall
            && z.Type != ZoneType.CircleBoundsWall && z.Type != ZoneType.NPC
            && z.Type != ZoneType.Warp;
    }

    public static void InteractWithNPC(string specificNpcName = null)
    {
        NPCProximity npcToInteract = null;

        // A keybind click names the specific NPC standing in front of the player.
        if (!string.IsNullOrEmpty(specificNpcName))
        {
            // A named NPC is matched only on the current map and level.
            foreach (var npc in NPCs)
            {
                if (!IsOnCurrentMap(npc)) continue;
                if (string.Equals(npc.Name, specificNpcName, StringComparison.OrdinalIgnoreCase))
                {
                    npcToInteract = npc;
                    break;
                }
            }
        }

        // Fall back to the proximity scan, which matches what is heard while exploring.
        if (npcToInteract == null)
        {
            // Returns the first NPC, in NPCs order, that is currently inside the voice radius.
            foreach (var npc in NPCs)
            {
                if (!IsOnCurrentMap(npc)) continue;
                if (npc.IsInsideRadius)
                {
                    npcToInteract = npc;
                    break;
                }
            }
        }

        if (npcToInteract != null)
        {
            StopNpcSounds(npcToInteract);
            // Uses a longer range than the proximity voices: reference distance 1 and maximum 550.
            AudioManager.Play3D(npcToInteract.InteractSound, new Vector3(npcToInteract.X, npcToInteract.Y, 0f), 1f, 1f, 550f, loop: false, falloff: DistanceFalloff.Linear);
            ScreenReader.Announce(LangManager.Get(c.fx.fav()) + c.fx.bqo() + LangManager.Get(npcToInteract.Name));
        }
        else if (string.IsNullOrEmpty(specificNpcName))
        {
            ScreenReader.Announce(LangManager.Get(c.fx.faw()));
        }
    }

    /// <summary>
    /// Last blocked target tile. The value -1 means none, since tiles start at 1.
    /// </summary>
    private static int _lastCollisionX = -1, _lastCollisionY = -1;

    // Called when changing characters so a fresh session isn't seen as "bumping the same wall".
    public static void ResetCollisionState()
    {
        _lastCollisionX = -1;
        _lastCollisionY = -1;
    }

    // Round to the nearest tile, half away from zero. Plain Math.Round rounds half to even, so
    // Math.Round(0.5) == 0.
    private static int RoundTile(double v) { return (int)Math.Round(v, MidpointRounding.AwayFromZero); }

    /// <summary>
    /// A null zone blocks, so tiles without any zone cannot be entered. Warps are not listed; Move
    /// handles locked warps separately.
    /// </summary>
    private static bool IsBlocking(MapZone? z)
    { return z == null || z.Type == ZoneType.Wall || z.Type == ZoneType.CircleWall || z.Type == ZoneType.CircleBoundsWall || z.Type == ZoneType.NPC; }

    private static void SendPosition()
    {
        int seq = Volatile.Read(ref _moveSeq);
        // InvariantCulture keeps the decimal separator independent of the device locale.
        string fx = PosX.ToString(c.fx.cbx(), System.Globalization.CultureInfo.InvariantCulture);
        string fy = PosY.ToString(c.fx.cbx(), System.Globalization.CultureInfo.InvariantCulture);
        // The fields follow c.fx.fax() in the order X, Y, Z, PosX, PosY, sequence, each separated
        // by c.fx.bqn().
        NetworkManager.SendPacket($"{c.fx.fax()}{X}{c.fx.bqn()}{Y}{c.fx.bqn()}{Z}{c.fx.bqn()}{fx}{c.fx.bqn()}{fy}{c.fx.bqn()}{seq}", 0, true);
    }


    private static void Move(double dx, double dy)
    {
        // Every step starts from the tile centre, so fractional leftovers do not build up between
        // steps.
        PosX = X; PosY = Y;

        double targetUnclampedX = Math.Round(PosX + dx, 2);
        double targetUnclampedY = Math.Round(PosY + dy, 2);

        // Rounds half away from zero. For example, X = 10 with dx = 1 targets 11.
        int intendedX = RoundTile(targetUnclampedX);
        int intendedY = RoundTile(targetUnclampedY);

        // Bounds are tested on the unclamped tile. At X = 1 with dx = -1, the target is 0: out of
        // bounds, and the clamp falls back to column 1 only for the zone lookup.
        bool isOOB = intendedX < 1 || intendedX > MapManager.MapWidth || intendedY < 1 || intendedY > MapManager.MapHeight;

        int clampedX = Math.Clamp(intendedX, 1, MapManager.MapWidth);
        int clampedY = Math.Clamp(intendedY, 1, MapManager.MapHeight);

        double finalPosX = clampedX;
        double finalPosY = clampedY;

        var zone = MapManager.CheckCollision(clampedX, clampedY, Z);

        bool hasCollision = isOOB || IsBlocking(zone);

        // An open but locked warp blocks the step. The lock announcement is posted to the main
        // thread with the zone's lock index.
        if (!hasCollision && MapManager.IsLockedWarp(zone))
        {
            hasCollision = true;
            int lockIndex = zone.Lock;
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => { MainPage.Instance?.AnnounceZoneLocked(lockIndex); });
        }
        bool isWallSliding = false;
        int wallSlideNewX = -1;
        int wallSlideNewY = -1;
        string wallSlideSound = null;

        // Only diagonal steps slide. The X axis alone is tried first, then Y. From (5,5) moving
        // (1,1) into a wall at (6,6), the player ends at (6,5) if it is open, otherwise at (5,6).
        if (hasCollision && Math.Abs(dx) > 0.001 && Math.Abs(dy) > 0.001)
        {
            double slideClampedX = Math.Clamp(targetUnclampedX, 1, MapManager.MapWidth);
            int slideIntendedX = RoundTile(slideClampedX);
            var slideZoneX = MapManager.CheckCollision(slideIntendedX, Y, Z);
            // The unclamped value is tested because the clamped lookup alone would test an
            // in-range edge tile.
            bool slideXValid = !IsOutOfRange(targetUnclampedX, MapManager.MapWidth) && !IsBlocking(slideZoneX) && !MapManager.IsLockedWarp(slideZoneX);

            double slideClampedY = Math.Clamp(targetUnclampedY, 1, MapManager.MapHeight);
            int slideIntendedY = RoundTile(slideClampedY);
            var slideZoneY = MapManager.CheckCollision(X, slideIntendedY, Z);
            bool slideYValid = !IsOutOfRange(targetUnclampedY, MapManager.MapHeight) && !IsBlocking(slideZoneY) && !MapManager.IsLockedWarp(slideZoneY);

            if (slideXValid)
            {
                finalPosX = slideClampedX;
                finalPosY = PosY;

                clampedX = slideIntendedX;
                clampedY = Y;

                hasCollision = false;
                isWallSliding = true;
                // The result still reports the diagonal tile that was hit, with an edge sound when
                // the target was off the map, or the blocked zone's wall sound otherwise.
                wallSlideNewX = intendedX;
                wallSlideNewY = intendedY;
                wallSlideSound = isOOB ? MapManager.EdgeWallSound(intendedX, intendedY, Z) : AudioController.WallSoundFor(zone);

                zone = slideZoneX;
            }
            else if (slideYValid)
            {
                finalPosX = PosX;
                finalPosY = slideClampedY;

                clampedX = X;
                clampedY = slideIntendedY;

                hasCollision = false;
                isWallSliding = true;
                wallSlideNewX = intendedX;
                wallSlideNewY = intendedY;
                wallSlideSound = isOOB ? MapManager.EdgeWallSound(intendedX, intendedY, Z) : AudioController.WallSoundFor(zone);

                zone = slideZoneY;
            }
        }

        // On failure, NewX/NewY hold the clamped target tile; on success they are overwritten with
        // the committed tile.
        var result = new MoveResult
        {
            Zone = zone,
            NewX = clampedX,
            NewY = clampedY,
            NewZ = Z,
            IsEdgeCollision = false,
            IsWallSliding = isWallSliding,
            SlidWallX = wallSlideNewX,
            SlidWallY = wallSlideNewY,
            SlidWallSound = wallSlideSound
        };

        if (hasCollision)
        {
            result.IsSuccess = false;
            result.IntendedX = intendedX;
            result.IntendedY = intendedY;

            // Pushing again at the same blocked tile gives IsFirstCollision false. IsEdgeCollision
            // is set only on that first bump.
            if (_lastCollisionX != intendedX || _lastCollisionY != intendedY)
            {
                _lastCollisionX = intendedX;
                _lastCollisionY = intendedY;
                result.IsFirstCollision = true;

                if (isOOB)
                {
                    result.IsEdgeCollision = true;
                }
            }
            else
            {
                result.IsFirstCollision = false;
            }
        }
        else
        {
            // Any committed step clears the remembered collision, so the next bump at any tile
            // counts as first.
            _lastCollisionX = -1;
            _lastCollisionY = -1;

            PosX = finalPosX;
            PosY = finalPosY;
            X = clampedX;
            Y = clampedY;

            result.IsSuccess = true;
            result.NewX = X;
            result.NewY = Y;

            UpdateAudioListener();
            UpdateNpcProximity();

            // An unnamed zone is announced with LangManager text for c.fx.fay(), or with
            // c.fx.fba() when that text equals c.fx.faz().
            if (!ReferenceEquals(zone, _lastZone))
            {
                _lastZone = zone;
                UpdateZoneAmbience(zone);
                if (_lastZone != null && !string.IsNullOrEmpty(_lastZone.Name))
                    ScreenReader.Announce(MapManager.ZoneDisplayName(_lastZone));
                else
                    ScreenReader.Announce(LangManager.Get(c.fx.fay()) != c.fx.faz() ? LangManager.Get(c.fx.fay()) : c.fx.fba());
            }

            // Sonar distance and ground-item sounds refresh once per committed step, before the
            // position is sent.
            MainPage.UpdateSonarBeaconDistance();
            MainPage.RefreshGroundItemSounds();

            SendPosition();
        }

        // Subscribers see the player's state already updated for a successful step, and unchanged
        // for a blocked one.
        OnPlayerStepped?.Invoke(null, result);
    }

    private static bool IsOutOfRange(double val, int maxVal)
    {
        // Rounds half away from zero before testing the bounds. For example, 0.5 becomes 1 (in
        // range) and 0.4 becomes 0 (out of range).
        int v = RoundTile(val);
        return v < 1 || v > maxVal;
    }
}
