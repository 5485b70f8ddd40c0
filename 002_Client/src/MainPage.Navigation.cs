/*
 * Handles the player's navigation and orientation commands: steering toward a focused entity or a
 * chosen map zone with a sonar beacon, scanning nearby entities by direction, snapping the facing
 * angle to 45° steps, plus chat-request, menu and text-entry helpers. Navigation state is held in
 * static fields: the active target (_navTargetZone or _navTargetEntity), a saved pair used for
 * resuming, and the beacon fields. ToggleEntityNavigation and HandleMapNavigationAction set a
 * target and then call StartSonarBeacon, which starts a background loop that beeps at the interval
 * held in _beaconIntervalMs. That interval, the out-of-reach flag and the arrival check change
 * only when UpdateSonarBeaconDistance runs. OnEntitySpawned and OnEntityDespawned keep the entity
 * target in step with the map, and StopNavigation cancels the loop.
 */
using Microsoft.Maui.ApplicationModel;

using Silk.NET.OpenAL;

using System.Numerics;
using System.Runtime.InteropServices;

using Microsoft.Maui.Controls;
using c;


namespace Client;
public partial class MainPage : ContentPage {
    private void ToggleEntityNavigation() {
        // A new focus means a focused entity that is not the same object as the current navigation
        // target. Re-focusing the entity already being followed does not count.
        bool hasNewFocus = _currentTarget != null && !ReferenceEquals(_currentTarget, _navTargetEntity);
        // When navigation is active and something new is focused, the old target is dropped
        // without being saved. Control then falls through to the _currentTarget branch below, so
        // the new focus becomes the target with a single toggle.
        if ((_navTargetZone != null || _navTargetEntity != null) & hasNewFocus) {
            StopNavigation();
        } else if (_navTargetZone != null || _navTargetEntity != null) {
            // Stopping while nothing new is focused keeps the current zone and entity in _savedNavZone and _savedNavEntity
            // so the next toggle can resume them.
            StopNavigation(true);
            Client.ScreenReader.Announce(LangManager.Get(c.fx.cix()));
            return;
        }
        // The order of the checks sets priority: a focused entity comes before a saved entity,
        // which comes before a saved zone. Picking a focused entity discards both saved slots.
        if (_currentTarget != null) {
            _navTargetEntity = _currentTarget;
            _savedNavZone = null;
            _savedNavEntity = null;
            // Distance is measured from the entity's PX/PY to the player's PosX/PosY. For example,
            // (3,4) away gives 5, which is announced rounded.
            double distance = Math.Sqrt(
                Math.Pow(_navTargetEntity.PX - PlayerController.PosX, 2) +
                Math.Pow(_navTargetEntity.PY - PlayerController.PosY, 2));
            string name = getEntityName(_navTargetEntity);
            Client.ScreenReader.Announce(
                $"{LangManager.Get(c.fx.ciy())}{c.fx.bqo()}{name}{c.fx.bqu()
                }{Math.Round(distance)}{c.fx.bqo()}{LangManager.Get(c.fx.ciz())}");
            StartSonarBeacon();
        } else if (_savedNavEntity != null) {
            // Resuming takes the saved entity and clears that slot only. A saved zone stays, but
            // it cannot be reached until the entity target is stopped again.
            _navTargetEntity = _savedNavEntity;
            _savedNavEntity = null;
            double distance = Math.Sqrt(
                Math.Pow(_navTargetEntity.PX - PlayerController.PosX, 2) +
                Math.Pow(_navTargetEntity.PY - PlayerController.PosY, 2));
            string name = getEntityName(_navTargetEntity);
            Client.ScreenReader.Announce(
                $"{LangManager.Get(c.fx.ciy())}{c.fx.bqo()}{name}{c.fx.bqu()
                }{Math.Round(distance)}{c.fx.bqo()}{LangManager.Get(c.fx.ciz())}");
            StartSonarBeacon();
        } else if (_savedNavZone != null) {
            // The zone distance is measured to the nearest point of the zone's bounds, not to its
            // centre.
            _navTargetZone = _savedNavZone;
            _savedNavZone = null;
            double distance = DistanceToZone(_navTargetZone);
            Client.ScreenReader.Announce(
                $"{LangManager.Get(c.fx.ciy())}{c.fx.bqo()
                }{MapManager.ZoneDisplayName(_navTargetZone)}{c.fx.bqu()
                }{Math.Round(distance)}{c.fx.bqo()}{LangManager.Get(c.fx.ciz())}");
            StartSonarBeacon();
        } else {
            Client.ScreenReader.Announce(LangManager.Get(c.fx.cja()));
        }
    }

    private void InteractWithFocusedEntity() {
        // Checks run in order: action focus first, then the name-prefix test, then the type tests.
        // An entity whose name has that prefix is described and never reaches the type branches.
        if (_isActionFocused) {
            HandleAction(null, c.fx.cig());
        } else if (_currentTarget != null && _currentTarget.Name.StartsWith(c.fx.bzt(),
                StringComparison.OrdinalIgnoreCase)) {
            DescribePet(_currentTarget);
        } else if (_currentTarget != null) {
            if (_currentTarget.Type == c.fx.cag() || _currentTarget.Type == c.fx.cad()) {
                // For these two types the focused entity must still be in _mapEntities. A stale
                // focus left over after the entity vanished plays a sound and announces instead of
                // interacting.
                if (_mapEntities.Contains(_currentTarget)) {
                    InteractWithEntity(_currentTarget);
                } else {
                    AudioManager.Play2D(c.fx.caa());
                    Client.ScreenReader.Announce(
                        LangManager.Get(c.fx.cjb()));
                }
            } else if (_currentTarget.Type == c.fx.bzr()) {
                // Entities of any other type are ignored.
                AttackEntity(_currentTarget);
            }
        }
    }

    private void SendRequestToChatSender() {
        string sender = c.fx.bpn();
        bool rejected = false;
        // The filter keeps messages of the selected chat category. When the category equals
        // c.fx.cjz(), it also keeps messages from the c.fx.cbf() channel.
        string channel = _chatCats[_chatCatIndex];
        List<ChatMessage> messages = chatMessages.FindAll(
            msg => msg.Channel == channel ||
                   (channel == c.fx.cjz() &&
                    msg.Channel == c.fx.cbf()));
        if (messages.Count > 0) {
            // _chatScroll of -1 means no message is selected and the newest message in the filtered
            // channel is used; any other out-of-range index leaves the sender empty and ends in
            // the error sound.
            int index = _chatScroll == -1 ? messages.Count - 1 : _chatScroll;
            if (index >= 0 && index < messages.Count) {
                sender = messages[index].RealSender;
                // Requests are refused for messages in the c.fx.cav() channel, for messages whose
                // Sender is c.fx.cbf(), and for messages with no RealSender.
                if (messages[index].Channel == c.fx.cav() ||
                    messages[index].Sender == c.fx.cbf() ||
                    string.IsNullOrEmpty(sender)) {
                    rejected = true;
                }
            }
        }

        if (rejected) {
            AudioManager.Play2D(c.fx.caa());
        } else if (!string.IsNullOrEmpty(sender)) {
            // Both names drop their first three characters when they start with the c.fx.cjc()
            // prefix, so a prefixed and an unprefixed form of the same name still compare equal.
            string senderName = sender.StartsWith(c.fx.cjc(), StringComparison.OrdinalIgnoreCase)
                ? sender[3..]
                : sender;
            string ownName =
                PlayerController.CharName.StartsWith(c.fx.cjc(),
                        StringComparison.OrdinalIgnoreCase)
                    ? PlayerController.CharName[3..]
                    : PlayerController.CharName;
            if (senderName.Equals(ownName, StringComparison.OrdinalIgnoreCase)) {
                AudioManager.Play2D(c.fx.caa());
                Client.ScreenReader.Announce(
                    LangManager.Get(c.fx.cjd()) != c.fx.cje()
                        ? LangManager.Get(c.fx.cjd())
                        : c.fx.cjf());
            } else {
                Client.ScreenReader.Announce(LangManager.Get(c.fx.cae()));
                // The packet carries the full sender string, with any prefix kept, not the
                // stripped senderName.
                NetworkManager.SendPacket(c.fx.caf() + sender, 0);
            }
        } else {
            AudioManager.Play2D(c.fx.caa());
        }
    }

    /// <summary>
    /// Moves an angle to the next 45° sector in the direction of step (+1 or -1). First the angle
    /// is normalized into 0–360. If it already sits on a multiple of 45 (within 0.01 sector), it
    /// moves one whole sector. Otherwise it snaps to the nearest boundary in that direction. For
    /// example, 90 with step -1 gives sector 2, then target 1, so 45. 100 with step +1 gives sector
    /// 2.22, ceiling 3, so 135. -30 with step +1 becomes 330, sector 7.33, ceiling 8, and 360 folds
    /// back to 0.
    /// </summary>
    private static float SnapFacingAngle(float angle, int step) {
        double sector = (angle % 360 + 360) % 360 / 45.0;
        double nearest = Math.Round(sector);
        double target = Math.Abs(sector - nearest) < 0.01
            ? nearest + step
            : step > 0 ? Math.Ceiling(sector) : Math.Floor(sector);
        return (float)((target * 45 % 360 + 360) % 360);
    }

    private void DecreaseFacingAngle() {
        // OnManualControlDuringAutoWalk runs before the angle changes. UpdateAudioListener runs
        // after it so positional audio follows the new facing before the announcement is made.
        OnManualControlDuringAutoWalk();
        PlayerController.FacingAngle = SnapFacingAngle(PlayerController.FacingAngle, -1);
        PlayerController.UpdateAudioListener();
        string dir = PlayerController.GetFacingDirectionString();
        // The announcement joins a localized direction name, looked up by c.fx.chz() plus the
        // facing string, with the numeric angle and a degree label.
        string deg = LangManager.Get(c.fx.chv()) != c.fx.chw()
            ? LangManager.Get(c.fx.chv())
            : c.fx.chx();
        string text =
            $"{LangManager.Get(c.fx.chy())}{c.fx.boa()}{
                LangManager.Get(c.fx.chz() + dir)
            }{c.fx.cia()}{
                PlayerController.FacingAngle
            }{c.fx.bqo()}{deg}{c.fx.bqd()}";
        Client.ScreenReader.Announce(text);
    }

    private void IncreaseFacingAngle() {
        OnManualControlDuringAutoWalk();
        PlayerController.FacingAngle = SnapFacingAngle(PlayerController.FacingAngle, 1);
        PlayerController.UpdateAudioListener();
        string dir = PlayerController.GetFacingDirectionString();
        string deg = LangManager.Get(c.fx.chv()) != c.fx.chw()
            ? LangManager.Get(c.fx.chv())
            : c.fx.chx();
        string text =
            $"{LangManager.Get(c.fx.chy())}{c.fx.boa()}{
                LangManager.Get(c.fx.chz() + dir)
            }{c.fx.cia()}{
                PlayerController.FacingAngle
            }{c.fx.bqo()}{deg}{c.fx.bqd()}";
        Client.ScreenReader.Announce(text);
    }

    private void TurnAround() {
        OnManualControlDuringAutoWalk();
        // Adds 180 and rounds to the nearest multiple of 45. For example, 90 gives 270, and 200
        // gives 380/45 = 8.44, rounded to 8, so 360 % 360 = 0.
        PlayerController.FacingAngle = (float)(Math.Round(
                                 (PlayerController.FacingAngle + 180) / 45.0) *
                             45 % 360);
        PlayerController.UpdateAudioListener();
        string dir = PlayerController.GetFacingDirectionString();
        string deg = LangManager.Get(c.fx.chv()) != c.fx.chw()
            ? LangManager.Get(c.fx.chv())
            : c.fx.chx();
        string text =
            $"{LangManager.Get(c.fx.chy())}{c.fx.boa()}{
                LangManager.Get(c.fx.chz() + dir)
            }{c.fx.cia()}{
                PlayerController.FacingAngle
            }{c.fx.bqo()}{deg}{c.fx.bqd()}";
        Client.ScreenReader.Announce(text);
    }

    /// <summary>
    /// With remember set, the active zone and entity move into _savedNavZone and _savedNavEntity for a later resume;
    /// otherwise all four target slots end up null.
    /// </summary>
    private static void StopNavigation(bool remember = false) {
        if (remember) {
            _savedNavZone = _navTargetZone;
            _savedNavEntity = _navTargetEntity;
        } else {
            _savedNavZone = null;
            _savedNavEntity = null;
        }

        _navTargetZone = null;
        _navTargetEntity = null;
        // The token is cancelled before disposal, so the running beacon loop sees the cancellation
        // and its pending Task.Delay throws.
        if (_beaconLoopCts != null) {
            _beaconLoopCts.Cancel();
            _beaconLoopCts.Dispose();
            _beaconLoopCts = null;
        }

        // The c.fx.cjg() sound is stopped on every stop, whether or not the targets are
        // remembered.
        AudioManager.StopSound(c.fx.cjg());
    }

    /// <summary>
    /// A beacon counts as out of reach when the map changed since it started. A zone target is also
    /// out of reach on a different Z than at start; an entity target is out of reach when it is
    /// more than 20 away, despawned (_isNavEntityDespawned), or on another Z.
    /// </summary>
    private static bool IsBeaconOutOfReach(int targetX, int targetY) {
        if (!string.Equals(_beaconStartMap, MapManager.CurrentMapName,
                StringComparison.OrdinalIgnoreCase)) {
            return true;
        }

        if (_navTargetZone != null) {
            // A zone target is judged only by Z. Its distance never puts it out of reach.
            return PlayerController.Z != _beaconStartZ;
        }

        double dx = targetX - PlayerController.PosX;
        double dy = targetY - PlayerController.PosY;
        double distance = Math.Sqrt(dx * dx + dy * dy);
        // Returns false when neither target is set, unless the map changed.
        return _navTargetEntity != null &&
               (distance > 20 || _isNavEntityDespawned || PlayerController.Z != _navTargetEntity.Z);
    }

    public static void OnEntityDespawned(string name) {
        // The match is by name, case-insensitively, not by reference. Setting the flag makes the
        // next UpdateSonarBeaconDistance report the target as out of reach.
        if (_navTargetEntity != null &&
            _navTargetEntity.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) {
            _isNavEntityDespawned = true;
            AudioManager.StopSound(c.fx.cjg());
        }
    }

    public static void OnEntitySpawned(MapEntity e) {
        // A respawned entity with the same name replaces the stored reference in both the active
        // and the saved slot, so later distances use the new object's position. Only the active
        // target clears the despawned flag.
        if (_navTargetEntity != null &&
            _navTargetEntity.Name.Equals(e.Name, StringComparison.OrdinalIgnoreCase)) {
            _navTargetEntity = e;
            _isNavEntityDespawned = false;
        }

        if (_savedNavEntity != null &&
            _savedNavEntity.Name.Equals(e.Name, StringComparison.OrdinalIgnoreCase)) {
            _savedNavEntity = e;
        }
    }

    public static void UpdateSonarBeaconDistance() {
        // With no beacon loop running, or no target set, nothing is updated.
        if (_beaconLoopCts == null || _navTargetZone == null && _navTargetEntity == null) {
            return;
        }

        // A zone target stops navigation outright on a map or Z change, instead of only being
        // flagged as out of reach.
        if (_navTargetZone != null
            && (!string.Equals(_beaconStartMap, MapManager.CurrentMapName,
                    StringComparison.OrdinalIgnoreCase) ||
                PlayerController.Z != _beaconStartZ)) {
            StopNavigation();
            return;
        }

        int targetX, targetY;
        if (_navTargetZone != null)
        {
            // The target is the zone cell nearest the player, found by clamping the player's tile
            // X/Y into the zone bounds. Standing anywhere inside the zone therefore counts as
            // arrival.
            targetX = Math.Clamp(PlayerController.X, _navTargetZone.MinX, _navTargetZone.MaxX);
            targetY = Math.Clamp(PlayerController.Y, _navTargetZone.MinY, _navTargetZone.MaxY);
        }
        else
        {
            targetX = _navTargetEntity.X;
            targetY = _navTargetEntity.Y;
        }

        // Arrival compares integer tile coordinates. StopNavigation clears the saved slots as
        // well, so a finished trip cannot be resumed.
        if (PlayerController.X == targetX && PlayerController.Y == targetY) {
            StopNavigation();
            AudioManager.Play2D(c.fx.cjh());
            Client.ScreenReader.Announce(
                LangManager.Get(c.fx.cji()) != c.fx.cjj()
                    ? LangManager.Get(c.fx.cji())
                    : c.fx.cjk());
            return;
        }

        double dx = targetX - PlayerController.PosX;
        double dy = targetY - PlayerController.PosY;
        double distance = Math.Sqrt(dx * dx + dy * dy);
        _isTargetOutOfReach = IsBeaconOutOfReach(targetX, targetY);
        if (_isTargetOutOfReach) {
            AudioManager.StopSound(c.fx.cjg());
        }

        // The interval grows with distance and is clamped. Distance 0.5 gives 110, clamped to 120
        // ms. Distance 5 gives 200 ms. From distance 70 on, it stays at 1500 ms.
        _beaconIntervalMs = Math.Clamp(100 + distance * 20, 120, 1500);
    }

    private void StartSonarBeacon() {
        // Restarting cancels any earlier loop so that only one beacon task plays at a time.
        if (_beaconLoopCts != null) {
            _beaconLoopCts.Cancel();
            _beaconLoopCts.Dispose();
        }

        _beaconLoopCts = new CancellationTokenSource();
        CancellationToken token = _beaconLoopCts.Token;
        // The map and Z recorded here are what IsBeaconOutOfReach and UpdateSonarBeaconDistance
        // compare against later.
        _beaconStartMap = MapManager.CurrentMapName;
        _beaconStartZ = PlayerController.Z;
        _isTargetOutOfReach = false;
        // An entity not currently in _mapEntities starts out flagged as despawned.
        _isNavEntityDespawned = _navTargetEntity != null && !_mapEntities.Contains(_navTargetEntity);
        // If this first update detects arrival or a map/Z change, StopNavigation cancels the token
        // captured above, and the loop never plays.
        UpdateSonarBeaconDistance();
        // The loop reads _isTargetOutOfReach and _beaconIntervalMs, which UpdateSonarBeaconDistance writes from other calls.
        // Task.Delay throws when the token is cancelled, which ends the task.
        Task.Run(async () => {
            while (!token.IsCancellationRequested) {
                if (_isTargetOutOfReach) {
                    // The out-of-reach pattern is two c.fx.cjq() plays at volumes 1.0 and 0.4,
                    // then a long pause. One cycle takes about 120 + 60 + 1000 ms.
                    await Task.Delay(120, token);
                    AudioManager.Play2D(c.fx.cjq(), 1.0f, false,
                        SoundGroup.Sfx);
                    await Task.Delay(60, token);
                    AudioManager.Play2D(c.fx.cjq(), 0.4f, false,
                        SoundGroup.Sfx);
                    await Task.Delay(1000, token);
                    continue;
                }

                // The interval is read fresh on every beep, so distance changes take effect from
                // the next cycle.
                double interval = _beaconIntervalMs;
                int delay = (int)Math.Round(interval);
                AudioManager.Play2D(c.fx.cjo(), 1, false,
                    SoundGroup.Sfx);
                await Task.Delay(delay, token);
            }
        }, token);
    }

    private void ScanDirection(string direction) {
        // Facing 0 points along +Y. The forward vector is (sin, cos), and side is that vector
        // rotated by -90°. For example, facing 90 gives forward (1,0) and side (0,-1).
        double radians = (PlayerController.FacingAngle % 360 + 360) % 360 *
            Math.PI / 180.0;
        double forwardX = Math.Sin(radians);
        double forwardY = Math.Cos(radians);
        double sideX = forwardY;
        double sideY = -forwardX;
        List<(MapEntity E, double Dist)> candidates = [];
        foreach (MapEntity entity in _mapEntities) {
            // Unless _targetType equals c.fx.cil(), only entities of that type are considered.
            // Entities on another Z, or more than 20 away, are skipped.
            if (_targetType != c.fx.cil() &&
                !entity.Type.Equals(_targetType, StringComparison.OrdinalIgnoreCase)) {
                continue;
            }

            if (entity.Z != PlayerController.Z) {
                continue;
            }

            double dx = entity.PX - PlayerController.PosX;
            double dy = entity.PY - PlayerController.PosY;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            if (distance > 20) {
                continue;
            }

            bool blocked = false;
            // Line of sight is sampled at ceil(distance) evenly spaced points along the segment to
            // the entity. For example, distance 4.3 gives 5 samples, each dx/5 and dy/5 apart.
            int steps = (int)Math.Ceiling(distance);
            if (steps > 0)
            {
                double stepX = dx / steps;
                double stepY = dy / steps;
                for (int step = 1; step <= steps; step++) {
                    int checkX =
                        (int)Math.Round(PlayerController.PosX + stepX * step);
                    int checkY =
                        (int)Math.Round(PlayerController.PosY + stepY * step);
                    MapZone zone = MapManager.CheckCollision(checkX, checkY,
                                          PlayerController.Z);
                    // Wall, CircleWall and CircleBoundsWall zones block the line. A Door blocks
                    // only when the entity's type is c.fx.bzr() and the door is not at the last
                    // sample, meaning the entity's own cell. A null zone never blocks.
                    if (zone == null ||
                        (zone.Type != ZoneType.Wall &&
                         zone.Type != ZoneType.CircleWall &&
                         zone.Type != ZoneType.CircleBoundsWall &&
                         (zone.Type != ZoneType.Door ||
                          entity.Type != c.fx.bzr() || step >= steps))) {
                        continue;
                    }

                    blocked = true;
                    break;
                }
            }

            if (blocked) {
                continue;
            }

            bool inDirection = false;
            // Entities within distance 1 are accepted for every direction.
            if (distance <= 1) {
                inDirection = true;
            } else {
                // forward and side are the entity offset projected onto the facing axes. Each of
                // the four direction strings keeps one sign, ≥ 0 or ≤ 0, of forward or of side.
                // Entities exactly on an axis therefore fall into both halves.
                double forward = dx * forwardX + dy * forwardY;
                double side = dx * sideX + dy * sideY;
                if (direction == c.fx.bxl() && forward >= 0) {
                    inDirection = true;
                } else if (direction == c.fx.bxm() && forward <= 0) {
                    inDirection = true;
                } else if (direction == c.fx.bxo() && side >= 0) {
                    inDirection = true;
                } else if (direction == c.fx.bxn() && side <= 0) {
                    inDirection = true;
                }
            }

            if (!inDirection) {
                continue;
            }

            candidates.Add((entity, distance));
        }

        candidates.Sort((first, second) => first.Dist.CompareTo(second.Dist));
        if (candidates.Count > 0) {
            // Repeated scans in the same direction step through the candidates nearest-first,
            // skipping ones already announced. Changing direction starts again from the nearest.
            if (direction != _lastScanDirection) {
                _lastScanDirection = direction;
                _announcedScanEntities.Clear();
            }

            int index = candidates.FindIndex(candidate => !_announcedScanEntities.Contains(candidate.E));
            // Once every candidate has been announced, the set is cleared and the cycle wraps to
            // the nearest candidate.
            if (index < 0) {
                _announcedScanEntities.Clear();
                index = 0;
            }

            _lastScanIndex = index;
            (MapEntity E, double Dist) chosen = candidates[_lastScanIndex];
            _announcedScanEntities.Add(chosen.E);
            _currentTarget = chosen.E;
            _isActionFocused = false;
            // Focusing an entity also clears _isActionFocused and resets the chat selection to newest (-1).
            _chatScroll = -1;

            // A positional cue plays at the chosen entity's PX/PY before the spoken description.
            AudioManager.Play3D(c.fx.cjl(),
                new Vector3((float)chosen.E.PX, (float)chosen.E.PY, 0), 1.0f, 2.0f,
                250);
            // For names with the c.fx.bzu() prefix, the key is the name after its first five
            // characters, trimmed. Other names go through EntityNameKey.
            string nameKey = chosen.E.Name.StartsWith(c.fx.bzu(),
                    StringComparison.OrdinalIgnoreCase)
                ? chosen.E.Name[5..].Trim()
                : EntityNameKey(chosen.E.Name);
            // When the lookup equals the key wrapped in the two fixed marker strings, the raw key
            // is shown instead.
            string displayName = LangManager.Get(nameKey) != $"{c.fx.bvo()}{nameKey}{
                c.fx.bvq()
            }"
                ? LangManager.Get(nameKey)
                : nameKey;
            string unit = LangManager.Get(c.fx.ciz());
            string distanceLabel = LangManager.Get(c.fx.cjm()) != c.fx.cjn()
                ? LangManager.Get(c.fx.cjm())
                : c.fx.cjo();
            if (chosen.E.Name.StartsWith(c.fx.bzt(),
                    StringComparison.OrdinalIgnoreCase)) {
                Client.ScreenReader.Announce(
                    $"{PetLabelWithOwner(chosen.E.Name)}{c.fx.bqo()}{string.Format(LangManager.Get(c.fx.cik()), chosen.E.HpPct)}{c.fx.bqo()}{distanceLabel}{c.fx.bqo()}{Math.Round(chosen.Dist)}{c.fx.bqo()}{unit}");
            } else if (chosen.E.Type == c.fx.bzr()) {
                // A level gap of 10 or more either way adds a prefix. For example, entity level 25
                // against player level 12 gives 13, which takes the c.fx.cjq() label.
                int levelDifference = chosen.E.Level - PlayerController.Level;
                string levelPrefix = levelDifference >= 10
                    ? $"{LangManager.Get(c.fx.cjq())}{c.fx.bqo()}"
                    : levelDifference <= -10
                        ? $"{LangManager.Get(c.fx.cjp())}{c.fx.bqo()}"
                        : c.fx.bpn();
                Client.ScreenReader.Announce(
                    $"{levelPrefix}{displayName}{c.fx.bqo()}{string.Format(LangManager.Get(c.fx.cik()), chosen.E.HpPct)}{c.fx.bqo()}{distanceLabel}{c.fx.bqo()}{Math.Round(chosen.Dist)}{c.fx.bqo()}{unit}");
            } else if (chosen.E.Type == c.fx.cad()) {
                MapEntity player = chosen.E;
                // Enemy status takes precedence over name colour. A colour adds a prefix only when
                // it is set and differs from c.fx.cjr().
                string prefix = player.IsEnemy
                    ? $"{LangManager.Get(c.fx.cjt())}{c.fx.bqo()}"
                    : !string.IsNullOrEmpty(player.NameColor) &&
                      player.NameColor != c.fx.cjr()
                        ? $"{string.Format(LangManager.Get(c.fx.cjs()), LangManager.Get(c.fx.cdf() + player.NameColor))}{c.fx.bqo()}"
                        : c.fx.bpn();
                Client.ScreenReader.Announce(
                    $"{prefix}{displayName}{c.fx.bqo()}{string.Format(LangManager.Get(c.fx.cik()), player.HpPct)}{c.fx.bqo()}{distanceLabel}{c.fx.bqo()}{Math.Round(chosen.Dist)}{c.fx.bqo()}{unit}");
            } else {
                Client.ScreenReader.Announce(
                    $"{displayName}{c.fx.bqo()}{distanceLabel}{c.fx.bqo()}{
                        Math.Round(chosen.Dist)
                    }{c.fx.bqo()}{unit}");
            }
        } else {
            // When nothing is found, the scan memory is reset, so the next scan in any direction
            // starts fresh.
            _lastScanDirection = c.fx.bpn();
            _announcedScanEntities.Clear();
            AudioManager.Play2D(c.fx.cju());
        }
    }

    private static bool IsNavigableZone(MapZone zone, out int area) {
        // area ranks the match kind: 0 for Warp, 1 for Door, 2 for a name containing c.fx.cjv().
        // It stays 99 when the zone is rejected. A zone also has to span the player's current Z.
        area = 99;
        if (zone == null) {
            return false;
        }

        if (PlayerController.Z < zone.MinZ || PlayerController.Z > zone.MaxZ) {
            return false;
        }

        if (zone.Type == ZoneType.Warp) {
            area = 0;
            return true;
        }

        if (zone.Type == ZoneType.Door) {
            area = 1;
            return true;
        }

        if (zone.Name.Contains(c.fx.cjv(), StringComparison.OrdinalIgnoreCase)) {
            area = 2;
            return true;
        }

        return false;
    }

    private static double DistanceToZone(MapZone zone) {
        // The nearest point is found from the player's integer tile X/Y, and the distance is
        // measured from the continuous PosX/PosY. For example, PosX 3.4 on tile 3 against MinX 5
        // gives dx 1.6. Inside the zone, the result is only the fractional offset.
        int nearestX = Math.Clamp(PlayerController.X, zone.MinX, zone.MaxX);
        int nearestY = Math.Clamp(PlayerController.Y, zone.MinY, zone.MaxY);
        double dx = nearestX - PlayerController.PosX;
        double dy = nearestY - PlayerController.PosY;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    // ─── Public Methods ──────────────────────────────────────────────────────
    public void OpenMapNavigationMenu(bool preserveIndex = false) {
        // The previous selection is kept only when preserveIndex is set and a menu view model
        // exists. Otherwise it starts at 0.
        int previousIndex = preserveIndex && vm != null ? vm.CurrentIndex : 0;
        GameMenu menu = new(LangManager.Get(c.fx.cjw())) {
            ToggleAction = c.fx.bwz()
        };
        // A stop entry heads the list while any target is active.
        if (_navTargetZone != null || _navTargetEntity != null) {
            menu.AddItem(LangManager.Get(c.fx.cjx()), c.fx.bpn(),
                c.fx.cjy());
        }

        Dictionary<string, int> indexByKey =
            new(StringComparer.OrdinalIgnoreCase);
        List<(MapZone Zone, int Area, int Ord, double Dist)> entries =
            [];
        int order = 0;
        foreach (MapZone zone in MapManager.Zones) {
            if (!IsNavigableZone(zone, out int area)) {
                continue;
            }

            double distance = DistanceToZone(zone);
            // Zones with the same name, compared case-insensitively, collapse into one entry that
            // holds the nearest zone. Its first Area and Ord are kept. Unnamed zones get a unique
            // key built from area and running order.
            string key = !string.IsNullOrEmpty(zone.Name)
                ? zone.Name
                : $"{area}{c.fx.cjz()}{order}";
            if (indexByKey.TryGetValue(key, out int existingIndex)) {
                if (distance < entries[existingIndex].Dist) {
                    (MapZone Zone, int Area, int Ord, double Dist) existing =
                        entries[existingIndex];
                    entries[existingIndex] = (zone, existing.Area, existing.Ord, distance);
                }
            } else {
                indexByKey[key] = entries.Count;
                entries.Add((zone, area, order, distance));
            }

            order++;
        }

        // The list is sorted by distance, and _mapNavZones is rebuilt in the same order, so the index in
        // each action id maps back to _mapNavZones.
        entries.Sort((first, second) => first.Dist.CompareTo(second.Dist));
        _mapNavZones.Clear();
        string unit = LangManager.Get(c.fx.ciz());
        for (int i = 0; i < entries.Count; i++) {
            (MapZone Zone, int Area, int Ord, double Dist) entry = entries[i];
            _mapNavZones.Add(entry.Zone);
            string zoneName = MapManager.ZoneDisplayName(entry.Zone);
            int roundedDistance = (int)Math.Round(entry.Dist);
            menu.AddItem($"{zoneName}{c.fx.bqu()}{roundedDistance}{c.fx.bqo()}{unit}",
                c.fx.bpn(), $"{c.fx.cka()}{i}");
        }

        // The placeholder item appears only when there are no zones and no stop entry.
        if (menu.Items.Count == 0) {
            menu.AddItem(LangManager.Get(c.fx.ckb()), c.fx.bpn(),
                c.fx.btx());
        }

        OpenGameMenu(menu, !preserveIndex, true);
        if (vm is not null && preserveIndex) {
            // The restored index is clamped to the new item count, because the list may have
            // shrunk since the menu was last open.
            vm.CurrentIndex = Math.Min(previousIndex, vm.Items.Count - 1);
            Refresh();
        }
    }

    private bool HandleMapNavigationAction(string action) {
        if (action == c.fx.cjy()) {
            // Choosing stop from the menu remembers the target, so ToggleEntityNavigation can
            // resume it.
            StopNavigation(true);
            CloseGameMenu(true);
            Client.ScreenReader.Announce(LangManager.Get(c.fx.cix()));
            return true;
        }

        // Returns false for actions without the prefix, leaving them to other handlers.
        if (!action.StartsWith(c.fx.cka(), StringComparison.Ordinal)) {
            return false;
        }

        // A malformed or stale index still returns true: the action is consumed and nothing
        // happens.
        if (!int.TryParse(action[c.fx.cka().Length..], out int index) || index < 0 ||
            index >= _mapNavZones.Count) {
            return true;
        }

        MapZone zone = _mapNavZones[index];
        // A zone picked from the menu replaces any entity target and discards both saved slots.
        _navTargetZone = zone;
        _navTargetEntity = null;
        _savedNavZone = null;
        _savedNavEntity = null;
        CloseGameMenu(true);
        double distance = DistanceToZone(zone);
        int nearestX = Math.Clamp(PlayerController.X, zone.MinX, zone.MaxX);
        int nearestY = Math.Clamp(PlayerController.Y, zone.MinY, zone.MaxY);
        // When the player is already inside the zone, navigation ends at once with the arrival
        // sound and no beacon is started.
        if (PlayerController.X == nearestX && PlayerController.Y == nearestY) {
            StopNavigation();
            AudioManager.Play2D(c.fx.cjh());
            Client.ScreenReader.Announce(
                LangManager.Get(c.fx.cji()));
        } else {
            Client.ScreenReader.Announce(
                $"{LangManager.Get(c.fx.ciy())}{c.fx.bqo()}{MapManager.ZoneDisplayName(zone)
                }{c.fx.bqu()}{Math.Round(distance)}{c.fx.bqo()}{LangManager.Get(c.fx.ciz())}");
            StartSonarBeacon();
        }

        return true;
    }


    private void
        ShowPromptOnMainThread(string title,
            string text,
            string action) {
        // PromptManager.Show runs on the main thread. Called from another thread, the work is
        // posted and this method returns without waiting.
        MainThread.BeginInvokeOnMainThread(() => {
            PromptManager.Show(title, text, action, this);
        });
    }

    private bool HandleMenuAction(string action) {
        // Actions are split on '|': the first part is the command and the rest are its arguments.
        // Commands missing required arguments return false, and extra parts are ignored.
        string[] parts = action.Split('|');
        string command = parts[0];
        if (command == c.fx.ckc()) {
            if (parts.Length < 2) {
                return false;
            }

            GameMenu menu = new(
                string.Format(LangManager.Get(c.fx.ckh()), parts[1]));
            menu.AddItem(LangManager.Get(c.fx.bud()), c.fx.bpn(),
                c.fx.cki() + parts[1]);
            menu.AddItem(LangManager.Get(c.fx.bul()), c.fx.bpn(),
                c.fx.buh());
            OpenGameMenu(menu, true, true);
            return true;
        }

        if (command == c.fx.ckd()) {
            if (parts.Length < 2) {
                return false;
            }

            NetworkManager.SendPacket(c.fx.ckj() + parts[1], 0, true);
            CloseGameMenu(false);
            return true;
        }

        if (command == c.fx.cke()) {
            if (parts.Length < 3) {
                return false;
            }

            NetworkManager.SendPacket(
                c.fx.ckk() + parts[1] + c.fx.bqn() + parts[2], 0, true);
            CloseGameMenu(false);
            return true;
        }

        if (command == c.fx.ckf()) {
            // This is a two-step flow: the confirm menu is given c.fx.ckg() as its action, and
            // only that command sends the c.fx.ckm() packet.
            OpenConfirmMenu(LangManager.Get(c.fx.ckl()), c.fx.ckg());
            return true;
        }

        if (command == c.fx.ckg()) {
            NetworkManager.SendPacket(c.fx.ckm(), 0, true);
            CloseGameMenu(false);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Text entry counts as active whenever the buffer holds any text.
    /// </summary>
    private bool IsTextEntryActive => _textEntryBuffer.Length > 0;

    private bool IsOwnTextEntry => IsTextEntryActive && NamesMatch(_textEntryOwner, PlayerController.CharName);

    private string AllowedSymbols
        => _keySymbolTable.FirstOrDefault(k => k.Ch == c.fx.bpn()).Sym ?? c.fx.bpn();

    /// <summary>
    /// The player's own text entry accepts any character. Any other entry accepts only characters
    /// in AllowedSymbols.
    /// </summary>
    private bool IsCharacterAllowed(char character) => IsOwnTextEntry || AllowedSymbols.IndexOf(character) >= 0;

    /// <summary>
    /// Matches Ch case-insensitively and only among entries flagged Upper.
    /// </summary>
    private string GetUpperSymbol(string key) => _keySymbolTable.FirstOrDefault(k =>
                                    k.Ch.ToLower() == key.ToLower() && k.Upper)
                                .Sym ??
        c.fx.bpn();
}
