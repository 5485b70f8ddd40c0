/*
 * Walks the player to map entities along tile paths, handles chat sending and history, turns
 * server sound messages into announcements, and moves keyboard focus around the skills and
 * inventory menus. StartAutoWalk finds a breadth-first path with findPathTo, stores the action,
 * target, arrival distance and path in shared fields, and starts a dispatcher timer. AutoWalkStep
 * then runs once per step: it checks the target again, finds a new path when needed, takes one
 * tile step, and resets the timer to the step delay. When the player comes within the arrival
 * distance, OnAutoWalkArrived stops the walk and then moves to the target, attacks it or casts a
 * skill on it. Chat text goes through SendChatText, which picks a packet form from a leading
 * character or the current chat category.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;

namespace Client;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// None is the idle state: IsAutoWalking is true for every other value, and StopAutoWalk sets
    /// it back to None.
    /// </summary>
    private enum AutoAction { None, Walk, MoveTo, Attack, Skill, Follow }

    /// <summary>
    /// P/Invoke declarations into user32.dll; they resolve when first called, so they only work on
    /// Windows.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern nint SetFocus(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern void SwitchToThisWindow(nint hWnd, bool altTab);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, nint processId);

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

    private void OnSkillsKeyDown(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // The entry is found by name at runtime and dereferenced with ! below, so it must exist in
        // the page.
        Entry? searchEntry = this.FindByName<Entry>("SkillSearchEntry");

        // When focus is outside aet, the key pulls focus into the menu instead of acting. It
        // returns to the categories if the search entry was the last focused entry, and otherwise
        // focuses the search entry.
        if (!IsFocusWithin(aet) && !IsOriginalSourceInMenu(aet, e.OriginalSource))
        {
            if (searchEntry == _lastFocusedEntry)
            {
                RestoreSkillsCategories();
            }
            else
            {
                FocusSkillsMenuEntry(searchEntry!, 25, 30, true);
            }

            e.Handled = true;
            return;
        }

        // The checks run in order and the first control that matches handles the key, so a key
        // matching two controls acts only for the earlier one.
        if (IsUpKey(searchEntry) || IsOriginalSourceInControl(searchEntry, e.OriginalSource))
        {
            RestoreSkillsCategories();
            e.Handled = true;
            return;
        }

        if (IsUpKey(aew) || IsOriginalSourceInControl(aew, e.OriginalSource))
        {
            RestoreSkillsCategories();
            e.Handled = true;
            return;
        }

        if (IsUpKey(aex) || IsOriginalSourceInControl(aex, e.OriginalSource))
        {
            OnSkillsCategoryCombatClicked(null, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        if (IsUpKey(aey) || IsOriginalSourceInControl(aey, e.OriginalSource))
        {
            OnMenuBackClicked(null, EventArgs.Empty);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Same focus routing as OnSkillsKeyDown, with two entries: focus moves from the search entry
    /// to the items entry and then back to the categories.
    /// </summary>
    private void OnInventoryKeyDown(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        Entry? searchEntry = this.FindByName<Entry>("InventorySearchEntry");
        Entry? itemsEntry = this.FindByName<Entry>("InventoryItemsEntry");

        // Focus from outside aez goes in steps. After the items entry it restores the categories.
        // After the search entry it goes to the items entry. With an empty search it goes to the
        // search entry, and otherwise to the items entry.
        if (!IsFocusWithin(aez) && !IsOriginalSourceInMenu(aez, e.OriginalSource))
        {
            if (itemsEntry == _lastFocusedEntry)
            {
                RestoreInventoryCategories();
            }
            else if (searchEntry == _lastFocusedEntry)
            {
                FocusSkillsMenuEntry(itemsEntry!, 25, 30, true);
            }
            else if (string.IsNullOrEmpty(searchEntry!.Text))
            {
                FocusSkillsMenuEntry(searchEntry, 25, 30, true);
            }
            else
            {
                FocusSkillsMenuEntry(itemsEntry!, 25, 30, true);
            }

            e.Handled = true;
            return;
        }

        if (IsUpKey(searchEntry) || IsOriginalSourceInControl(searchEntry, e.OriginalSource))
        {
            this.FocusSkillsMenuEntry(itemsEntry!, 25, 30, true);
            e.Handled = true;
            return;
        }

        if (IsUpKey(itemsEntry) || IsOriginalSourceInControl(itemsEntry, e.OriginalSource))
        {
            RestoreInventoryCategories();
            e.Handled = true;
            return;
        }

        if (IsUpKey(afd) || IsOriginalSourceInControl(afd, e.OriginalSource))
        {
            RestoreInventoryCategories();
            e.Handled = true;
            return;
        }

        if (IsUpKey(afe) || IsOriginalSourceInControl(afe, e.OriginalSource))
        {
            OnMenuBackClicked(null, EventArgs.Empty);
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// Gives the depth limit for findPathTo for each action. Follow allows 200 steps, MoveTo 80,
    /// and Walk, Attack and Skill 40.
    /// </summary>
    private static int GetAutoWalkLimit(AutoAction action)
    {
        if (action != AutoAction.Follow)
        {
            if (action != AutoAction.MoveTo)
                return 40;
            else
                return 80;
        }
        else
            return 200;
    }

    /// <summary>Whether auto-walking is active.</summary>
    private bool IsAutoWalking => _autoWalkAction != AutoAction.None;

    /// <summary>
    /// The arrival distance for plain approaches is 15 tiles for a warrior with an equipped weapon
    /// and 2 tiles otherwise.
    /// </summary>
    private static double navRange()
    {
        if (Inventory.Any(item => item.IsEquipped && ClientItemManager.GetTemplate(item.ItemId)?.Slot == ClientEquipSlot.Weapon)
            && string.Equals(PlayerController.ClassName, Strings.Classes.Warrior, StringComparison.OrdinalIgnoreCase))
        {
            return 15d;
        }
        else
        {
            return 2d;
        }
    }

    /// <summary>
    /// Straight-line distance in pixel-space coordinates (PX/PY against PosX/PosY), not in tiles.
    /// </summary>
    private static double distanceTo(MapEntity target)
    {
        double num = target.PX - PlayerController.PosX;
        double a = target.PY - PlayerController.PosY;
        return Math.Sqrt((num * num) + (a * a));
    }

    /// <summary>
    /// Atan2(dx, dy) measures the angle from the +Y axis toward +X. For example, dx=1, dy=0 gives
    /// 90, dx=0, dy=-1 gives 180, and dx=-1, dy=0 gives -90, which becomes 270. Offsets under 0.01
    /// on both axes keep the current facing, because the angle would be meaningless there.
    /// </summary>
    private static void lookAtPosition(double targetX, double targetY)
    {
        double num = targetX - PlayerController.PosX;
        double a = targetY - PlayerController.PosY;
        if (Math.Abs(num) < 0.01 && Math.Abs(a) < 0.01)
            return;
        int num2 = (int)Math.Round(Math.Atan2(num, a) * 180.0 / Math.PI);
        if (num2 < 0)
            num2 += 360;
        PlayerController.FacingAngle = num2 % 360;
        PlayerController.UpdateAudioListener();
    }

    private static string getEntityName(MapEntity e)
    {
        // Corpses and gravestones, and any name with the corpse prefix, get their own naming path.
        if (e.Type == EntityType.Corpse || e.Type == EntityType.Gravestone || e.Name.StartsWith(Strings.Entities.CorpsePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return GetCorpseName(e.Name);
        }
        // Names with the NPC prefix lose their first five characters before translation.
        string text = (e.Name.StartsWith(Strings.Entities.NpcPrefix, StringComparison.OrdinalIgnoreCase) ? e.Name.Substring(5).Trim() : e.Name);
        string str = LangManager.Get(text);
        // LangManager.Get returns the missing-marker wrapping of the key when there is no
        // translation. In that case the untranslated name is used.
        if (!(str != Strings.Common.MissingPrefix + text + Strings.Common.MissingSuffix))
        {
            return text;
        }

        return str;
    }

    /// <returns>A BFS tile path from the player's tile to the nearest tile within distance of (x,y), or null if unreachable.</returns>
    private static List<(int x, int y)>? findPathTo(int x, int y, double distance, int maxNodes)
    {
        // Searches outward from the player's tile. walkableCache stores walkability lookups,
        // dictionary2 maps each tile to its parent tile, and dictionary3 maps each tile to its
        // step depth.
        int startX = PlayerController.X;
        int startY = PlayerController.Y;
        // The distance is squared once here and passed to every isInRange call.
        double distance2 = distance * distance;
        if (isInRange(startX, startY, x, y, distance2))
        {
            // An empty list means the player is already in range. null is reserved for
            // unreachable.
            return new List<(int, int)>();
        }
        Dictionary<long, bool> walkableCache = new Dictionary<long, bool>();
        Dictionary<long, long> dictionary2 = new Dictionary<long, long>();
        Dictionary<long, int> dictionary3 = new Dictionary<long, int>();
        Queue<(int x, int y)> queue = new Queue<(int x, int y)>();
        // Packs a tile into one long key: x in the high 32 bits and y as unsigned in the low 32.
        // For (3, -1) the low word is 0xFFFFFFFF, and the decode below gets -1 back through
        // (int)(uint).
        long key3 = ((long)startX << 32) + (uint)startY;
        // The start tile is its own parent, which marks the end of the path walk-back below.
        dictionary2[key3] = key3;
        dictionary3[key3] = 0;
        queue.Enqueue((startX, startY));
        // Indexes 0 to 3 are the orthogonal steps (0,1), (1,0), (0,-1), (-1,0), and indexes 4 to 7
        // are the diagonals (1,1), (1,-1), (-1,-1), (-1,1).
        int[] an = { 0, 1, 0, -1, 1, 1, -1, -1 };
        int[] array2 = { 1, 0, -1, 0, 1, -1, -1, 1 };
        while (queue.Count > 0)
        {
            var (num, num2) = queue.Dequeue();
            long key4 = ((long)num << 32) + (uint)num2;
            int num3 = dictionary3[key4];
            // Tiles already at depth maxNodes are not expanded, so a returned path has at most
            // maxNodes steps.
            if (num3 >= maxNodes)
            {
                continue;
            }
            for (int i = 0; i < an.GetLength(0); i++)
            {
                int num4 = num + an[i];
                int num5 = num2 + array2[i];
                long key5 = ((long)num4 << 32) + (uint)num5;
                // Tiles seen earlier are skipped because their parent is already in dictionary2.
                // Breadth-first order means the first parent found gives a shortest path.
                if (dictionary2.ContainsKey(key5) || !isWalkable(num4, num5, walkableCache))
                {
                    continue;
                }
                // Prevent diagonal corner cutting
                if (i >= 4 && (!isWalkable(num + an[i], num2, walkableCache)
                            || !isWalkable(num, num2 + array2[i], walkableCache)))
                {
                    continue;
                }
                // The goal test runs when a tile is discovered, so the search returns as soon as
                // any neighbor comes within range and does not wait for it to be dequeued.
                dictionary2[key5] = key4;
                dictionary3[key5] = num3 + 1;
                if (isInRange(num4, num5, x, y, distance2))
                {
                    List<(int, int)> list = new List<(int, int)>();
                    long key = key5;
                    // Walks parent links back to the start. The list holds every step after the
                    // start tile, ends at the in-range tile, and is reversed into walking order.
                    while (key != key3)
                    {
                        list.Add(((int)(key >> 32), (int)(uint)(key & 0xFFFFFFFFL)));
                        key = dictionary2[key];
                    }
                    list.Reverse();
                    return list;
                }
                queue.Enqueue((num4, num5));
            }
        }
        return null;
    }

    private bool StartAutoWalk(MapEntity target, AutoAction action, double distance)
    {
        // Any current walk is cancelled quietly first, so a failed path search leaves no walk
        // running.
        StopAutoWalk(announce: false);
        List<(int, int)>? list = findPathTo(target.X, target.Y, distance, GetAutoWalkLimit(action));
        if (list == null)
        {
            return false;
        }
        _autoWalkAction = action;
        _autoWalkTarget = target;
        _arrivalDistance = distance;
        _autoWalkPath = list;
        _pathTargetX = target.X;
        _pathTargetY = target.Y;
        // A new walk starts with no failed steps, so it does not inherit the abort count of an
        // earlier walk.
        _failedStepCount = 0;
        // The timer is created and hooked up only once, and later walks reuse it. 250 ms is only
        // the first interval, because AutoWalkStep resets it to the step delay after each step.
        if (_autoWalkTimer == null)
        {
            _autoWalkTimer = Dispatcher.CreateTimer();
            _autoWalkTimer.Interval = TimeSpan.FromMilliseconds(250.0);
            _autoWalkTimer.Tick += new EventHandler(OnAutoWalkTimerTick);
        }
        _autoWalkTimer.Start();
        return true;
    }

    private void StopFollowing()
    {
        if (_autoWalkAction == AutoAction.Follow)
        {
            StopAutoWalk(announce: false);
        }
    }

    private void StopAutoWalk(bool announce)
    {
        if (!IsAutoWalking)
        {
            return;
        }

        _autoWalkAction = AutoAction.None;
        _autoWalkTarget = null;
        // _arrivalSkillId is not cleared here. CastPendingSkill clears it when it runs.
        _autoWalkPath.Clear();
        _autoWalkTimer?.Stop();
        if (announce)
        {
            ScreenReader.Announce(LangManager.Get(Strings.Movement.Cancelled));
        }
    }

    public void OnManualControlDuringAutoWalk()
    {
        if (!IsAutoWalking)
        {
            return;
        }

        // A Walk also stops player movement. Skill and Attack stop quietly. For MoveTo and Follow,
        // the announce argument is evaluated before StopAutoWalk resets the action, so only MoveTo
        // announces the cancellation.
        if (_autoWalkAction == AutoAction.Walk)
        {
            StopAutoWalk(announce: false);
            StopMovement(Strings.Common.Empty);
        }
        else if (_autoWalkAction == AutoAction.Skill)
        {
            StopAutoWalk(announce: false);
        }
        else
        {
            StopAutoWalk(announce: _autoWalkAction == AutoAction.MoveTo);
        }
    }

    private void AutoWalkStep()
    {
        if (!IsAutoWalking)
        {
            _autoWalkTimer?.Stop();
            return;
        }

        // The action and target are copied to locals because StopAutoWalk clears the fields, and
        // the later branches still need them.
        AutoAction currentAction = _autoWalkAction;
        MapEntity currentTarget = _autoWalkTarget;
        if (isPlayerDead || ConnectionLost || !InputManager.IsGameMode || currentTarget == null)
        {
            StopAutoWalk(announce: false);
            if (currentAction == AutoAction.Walk)
            {
                StopMovement(Strings.Common.Empty);
            }
            return;
        }

        if (currentAction == AutoAction.Follow)
        {
            // For Follow, the target is refreshed every tick so its current position is used.
            currentTarget = _autoWalkTarget = RefreshEntity(currentTarget);
        }

        if (!_mapEntities.Contains(currentTarget))
        {
            // A followed target may be missing from _mapEntities when it is the follow
            // placeholder; in that case the walk goes on instead of ending as lost.
            if (currentAction != AutoAction.Follow || currentTarget != _followPlaceholder)
            {
                StopAutoWalk(announce: false);
                switch (currentAction)
                {
                    case AutoAction.Walk:
                        StopMovement(Strings.Entities.Gone);
                        return;
                    case AutoAction.Skill:
                        ScreenReader.Announce(LangManager.Get(Strings.Entities.Gone));
                        return;
                    case AutoAction.Attack:
                        ScreenReader.Announce(LangManager.Get(Strings.Entities.TargetLost));
                        return;
                    case AutoAction.Follow:
                        OnFollowTargetLost(currentTarget.Name);
                        return;
                    default:
                        ScreenReader.Announce(string.Format(LangManager.Get(Strings.Entities.Blocked), (object)getEntityName(currentTarget)));
                        return;
                }
            }
        }

        double num = distanceTo(currentTarget);
        // Walk and Skill end once the target is more than 20 away. MoveTo, Attack and Follow have
        // no such limit here.
        if (currentAction == AutoAction.Walk && num > 20.0)
        {
            StopAutoWalk(announce: false);
            StopMovement(Strings.Entities.TooFar);
            return;
        }
        if (currentAction == AutoAction.Skill && num > 20.0)
        {
            StopAutoWalk(announce: false);
            ScreenReader.Announce(LangManager.Get(Strings.Entities.TooFar));
            return;
        }

        if (num <= _arrivalDistance)
        {
            // Follow never arrives. It clears the path and keeps the timer running, so it resumes
            // when the target moves away.
            if (currentAction == AutoAction.Follow)
            {
                _autoWalkPath.Clear();
                return;
            }

            OnAutoWalkArrived(currentAction, currentTarget);
            return;
        }

        // Re-path when the target moved to a new tile or the last step failed.
        bool repath = _autoWalkPath.Count == 0 || currentTarget.X != _pathTargetX || currentTarget.Y != _pathTargetY || _failedStepCount > 0;
        if (repath)
        {
            List<(int, int)>? newPath = findPathTo(currentTarget.X, currentTarget.Y, _arrivalDistance, GetAutoWalkLimit(currentAction));
            if (newPath == null || _failedStepCount >= 3)
            {
                StopAutoWalk(announce: false);
                if (currentAction == AutoAction.Follow)
                {
                    OnFollowTargetLost(currentTarget.Name);
                    return;
                }
                string blocked = string.Format(LangManager.Get(Strings.Entities.Blocked), (object)getEntityName(currentTarget));
                if (currentAction == AutoAction.Walk)
                {
                    StopMovement(Strings.Common.Empty);
                }
                AudioManager.Play2D(Sounds.Error, 0.8f, loop: false, SoundGroup.Sfx);
                ScreenReader.Announce(blocked);
                return;
            }
            _autoWalkPath = newPath;
            _pathTargetX = currentTarget.X;
            _pathTargetY = currentTarget.Y;

            // An empty new path means the player's tile is already in range, even though the pixel
            // distance above was not.
            if (newPath.Count == 0)
            {
                if (currentAction != AutoAction.Follow)
                {
                    OnAutoWalkArrived(currentAction, currentTarget);
                }
                return;
            }
        }

        (int, int) nextStep = _autoWalkPath[0];
        // Clamping to -1..1 keeps each tick to one tile, even if the next path tile is not next to
        // the player.
        int deltaX = Math.Clamp(nextStep.Item1 - PlayerController.X, -1, 1);
        int deltaY = Math.Clamp(nextStep.Item2 - PlayerController.Y, -1, 1);
        lookAtPosition(PlayerController.X + deltaX, PlayerController.Y + deltaY);
        bool num4 = PlayerController.AutoStep(deltaX, deltaY);
        if (_autoWalkTimer != null)
            _autoWalkTimer.Interval = TimeSpan.FromMilliseconds(PlayerController.StepDelayMs(deltaX, deltaY));
        // The step counts only if AutoStep reports success and the player actually stands on the
        // expected tile.
        if (num4 && PlayerController.X == nextStep.Item1 && PlayerController.Y == nextStep.Item2)
        {
            _autoWalkPath.RemoveAt(0);
            _failedStepCount = 0;
        }
        else
        {
            _failedStepCount++;
        }
    }

    private void OnAutoWalkArrived(AutoAction type, MapEntity target)
    {
        // Stopping first means the timer does not step again while the arrival action runs.
        StopAutoWalk(announce: false);
        lookAtPosition(target.PX, target.PY);
        switch (type)
        {
            case AutoAction.MoveTo:
                InteractWith(target);
                break;
            case AutoAction.Attack:
                NetworkManager.SendPacket("sa " + target.Name, 0, true);
                break;
            case AutoAction.Skill:
                CastPendingSkill(target);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Walks toward a target and makes it the current target. Targets more than 20 away are
    /// refused, and targets already within navRange are only faced.
    /// </summary>
    private void ApproachEntity(MapEntity target)
    {
        double distance = distanceTo(target);
        double range = navRange();
        if (distance > 20.0)
        {
            AudioManager.Play2D(Sounds.Error, 0.8f, loop: false, SoundGroup.Sfx);
            ScreenReader.Announce(LangManager.Get(Strings.Entities.TooFar));
            return;
        }

        if (distance > range)
        {
            // Checks reachability with the same depth limit of 40 that Walk uses, so an
            // unreachable target is reported before it is made the current target.
            if (findPathTo(target.X, target.Y, range, 40) == null)
            {
                AudioManager.Play2D(Sounds.Error, 0.8f, loop: false, SoundGroup.Sfx);
                ScreenReader.Announce(string.Format(LangManager.Get(Strings.Entities.Blocked), (object)getEntityName(target)));
                return;
            }
            SetCurrentTarget(target.Name);
            StartAutoWalk(target, AutoAction.Walk, range);
            return;
        }

        lookAtPosition(target.PX, target.PY);
        SetCurrentTarget(target.Name);
    }

    private bool WalkIntoRange(MapEntity target)
    {
        // An auto-walk that is already running counts as success, and no new walk starts.
        if (IsAutoWalking)
        {
            return true;
        }

        double distance = distanceTo(target);
        if (distance > 20.0)
        {
            StopMovement(Strings.Entities.TooFar);
            return false;
        }

        double range = navRange();
        // StartAutoWalk runs only when the target is out of range. It returns false when no path
        // exists, which gives the blocked message.
        if (distance > range && !StartAutoWalk(target, AutoAction.Walk, range))
        {
            StopMovement(Strings.Common.Empty);
            AudioManager.Play2D(Sounds.Error, 0.8f, loop: false, SoundGroup.Sfx);
            ScreenReader.Announce(string.Format(LangManager.Get(Strings.Entities.Blocked), (object)getEntityName(target)));
            return false;
        }

        return true;
    }

    private MapEntity? FindNearestHostile()
    {
        // Returns null when there is no hostile creature. Ties in distance keep the list order.
        return _mapEntities.Where(item => item.Type == EntityType.Creature && PlayerController.IsHostile(item.Name)).OrderBy(distanceTo).FirstOrDefault();
    }

    private void AttackEntity(MapEntity target)
    {
        // Melee reach is 2.5. The walk below aims for 2.0, so the player arrives inside reach.
        if (distanceTo(target) <= 2.5)
        {
            NetworkManager.SendPacket("sa " + target.Name, 0, true);
            return;
        }

        if (!StartAutoWalk(target, AutoAction.Attack, 2.0))
        {
            AudioManager.Play2D(Sounds.Error, 0.8f, loop: false, SoundGroup.Sfx);
            ScreenReader.Announce(string.Format(LangManager.Get(Strings.Entities.Blocked), (object)getEntityName(target)));
            return;
        }
    }

    /// <summary>
    /// Walks to the selected target when it is out of range of <paramref name="skill"/> and remembers the skill to cast on arrival.
    /// </summary>
    private bool TryWalkToSkillTarget(ClientSkill skill)
    {
        // Returns false when there is nothing to walk for, so the skill can be cast as usual.
        // Returns true when this method has dealt with the request, including when the path is
        // blocked.
        string targetName = GetSelectedTargetName();
        if (string.IsNullOrEmpty(targetName))
        {
            return false;
        }
        MapEntity? target = _mapEntities.Find(entity => entity.Name == targetName);
        if (target == null)
        {
            return false;
        }
        // The range text is parsed with the invariant culture, so "2.5" reads the same in every
        // locale. A range that is missing or not positive means no walk.
        if (!double.TryParse(skill.Range, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var skillRange) || skillRange <= 0.0)
        {
            return false;
        }
        double approachDistance = distanceTo(target);
        // A slack of 0.5 avoids walks that are too short to matter. With range 3, distance 3.4
        // casts at once and distance 6 walks, while anything over 20 is left to the cast path.
        if (approachDistance <= skillRange + 0.5 || approachDistance > 20.0)
        {
            return false;
        }
        if (!StartAutoWalk(target, AutoAction.Skill, skillRange))
        {
            AudioManager.Play2D(Sounds.Error, 0.8f, loop: false, SoundGroup.Sfx);
            ScreenReader.Announce(string.Format(LangManager.Get(Strings.Entities.Blocked), (object)getEntityName(target)));
            return true;
        }
        _arrivalSkillId = skill.Id;
        return true;
    }

    private void CastPendingSkill(MapEntity target)
    {
        // The pending skill is taken and cleared first, so it fires at most once, even when a
        // check below cancels it.
        string text = _arrivalSkillId;
        _arrivalSkillId = Strings.Common.Empty;
        if (string.IsNullOrEmpty(text) || isPlayerDead)
        {
            return;
        }
        ClientSkill? sk = Skills.FirstOrDefault((ClientSkill item) => item.Id == text);
        // The cast is dropped silently if the skill is gone, still cooling down, or the player
        // lacks MP or SP on arrival.
        if (sk == null || Environment.TickCount64 < sk.CooldownUntilTick || PlayerController.Mp < sk.Mp || PlayerController.Sp < sk.Sp)
        {
            return;
        }
        // While a beacon is active the current target is kept, and the skill goes to whatever that
        // target is.
        if (!IsBeaconActive)
        {
            _currentTarget = target;
        }
        UseSkill(text);
    }

    private void WalkToAndInteract(MapEntity target)
    {
        if (distanceTo(target) <= 5.0)
        {
            InteractWith(target);
            return;
        }

        // With a beacon active, movement is stopped before the auto-walk takes over.
        if (IsBeaconActive)
        {
            StopMovement(Strings.Common.Empty);
        }
        if (!StartAutoWalk(target, AutoAction.MoveTo, 5.0))
        {
            AudioManager.Play2D(Sounds.Error, 1f, loop: false, SoundGroup.Sfx);
            ScreenReader.Announce(string.Format(LangManager.Get(Strings.Entities.Blocked), (object)getEntityName(target)));
        }
        else
        {
            ScreenReader.Announce(string.Format(LangManager.Get(Strings.Entities.WalkingTo), (object)getEntityName(target)));
        }
    }

    private void InteractWith(MapEntity target)
    {
        lookAtPosition(target.PX, target.PY);
        // An entity of type None gets the summon command. NPCs are interacted with locally by
        // their name without the prefix, and the server is sent the full name.
        if (target.Type == EntityType.None)
        {
            ScreenReader.Announce(LangManager.Get(Strings.Entities.SummonSelf));
            NetworkManager.SendPacket(Strings.Commands.Summon + target.Name, 0, true);
        }
        else if (target.Type == EntityType.Npc)
        {
            PlayerController.InteractWithNPC((target.Name.StartsWith(Strings.Entities.NpcPrefix, StringComparison.OrdinalIgnoreCase)) ? target.Name.Substring(5).Trim() : target.Name);
            NetworkManager.SendPacket(Strings.Commands.Click + target.Name, 0, true);
        }
    }

    private bool TryHandleSoundMessage(string serverType, string[] tokens)
    {
        // Returns false only for packets that are not sound messages. Every sound message is
        // consumed, including short or unknown ones, which are dropped without an announcement.
        if (serverType != Strings.Commands.Sound || tokens.Length < 2)
        {
            return false;
        }
        string message;
        string subtype = tokens[1];
        if (subtype == Strings.Sounds.Kill)
        {
            if (tokens.Length < 5)
            {
                return true;
            }
            // For a kill, the message gets tokens[3], then tokens[2], then the localized
            // experience name, in that order.
            message = string.Format(LangManager.Get(Strings.Sounds.KillMessage), (object)tokens[3], (object)tokens[2], (object)GetExpName(tokens[4]));
            AudioManager.Play2D(Sounds.Kill, 0.9f, loop: false, SoundGroup.Sfx);
        }
        else if (subtype == Strings.Sounds.Arrived)
        {
            message = LangManager.Get(Strings.Sounds.ArrivedMessage);
            AudioManager.Play2D(Sounds.Arrived, 0.9f, loop: false, SoundGroup.Sfx);
        }
        else if (subtype == Strings.Sounds.Hit)
        {
            if (tokens.Length < 3)
            {
                return true;
            }
            message = string.Format(LangManager.Get(Strings.Sounds.HitMessage), (object)tokens[2]);
            AudioManager.Play2D(Sounds.Hit, 0.9f, loop: false, SoundGroup.Sfx);
        }
        else
        {
            return true;
        }

        ScreenReader.Announce(message);
        AddSystemMessage(message);
        return true;
    }

    private static string GetExpName(string serverExp)
    {
        // If the lookup returns the key unchanged, the raw server value is used.
        string text = LangManager.Get(Strings.Sounds.ExpPrefix + serverExp);
        if (text != Strings.Sounds.ExpPrefix + serverExp)
        {
            return text;
        }

        return serverExp;
    }

    private void OnChatMessageAdded()
    {
        if (chatMessages.Count > 0)
        {
            // Every new message is written to the log store before the in-memory list is trimmed.
            ChatLogStore.Append(chatMessages[chatMessages.Count - 1]);
        }
        // Trimming is per channel. Once the list holds more than 100 messages, the channel of the
        // newest message is counted. If that channel has more than 100, its oldest message is
        // removed, so 101 messages in one channel become 100.
        if (chatMessages.Count <= 100)
        {
            return;
        }
        var channel = chatMessages[chatMessages.Count - 1].Channel;
        int num = 0;
        foreach (var msg in chatMessages)
        {
            if (msg.Channel == channel)
            {
                num++;
            }
        }
        if (num > 100)
        {
            chatMessages.RemoveAt(chatMessages.FindIndex((ChatMessage msg) => msg.Channel == channel));
        }
    }

    private void AddToChatInputHistory(string text)
    {
        // The trimmed text is assigned back to text before the lambda below captures it, so
        // duplicates are compared after trimming.
        if ((text = (text ?? string.Empty).Trim()).Length == 0)
        {
            return;
        }

        // A repeated message moves to the front instead of appearing twice. The newest is at index
        // 0, and the list keeps at most 20 entries.
        _sentChatHistory.RemoveAll((string x) => x == text);
        _sentChatHistory.Insert(0, text);
        if (_sentChatHistory.Count > 20)
        {
            _sentChatHistory.RemoveRange(20, _sentChatHistory.Count - 20);
        }
    }

    public void BeginChatLogForCharacter(string charName)
    {
        _sentChatHistory.Clear();
        // -1 means nothing has been recalled yet, so the first recall with delta +1 lands on index
        // 0, the newest entry.
        _sentChatHistoryIndex = -1;
        ChatLogStore.BeginCharacter(charName);
    }

    public void EndChatLogForCharacter()
    {
        ChatLogStore.EndCharacter();
        _sentChatHistory.Clear();
        _sentChatHistoryIndex = -1;
    }

    /// <summary>Moves through the sent-message history by <paramref name="delta"/> and puts the entry into the chat input.</summary>
    private void RecallChatHistory(int delta)
    {
        if (_sentChatHistory.Count == 0)
        {
            return;
        }

        // The index is clamped to the list, so repeated keys stop at the newest or oldest entry.
        // The announcement gives the position counting from 1, for example 1 of 5.
        int num = _sentChatHistoryIndex + delta;
        if (num < 0)
        {
            num = 0;
        }

        if (num >= _sentChatHistory.Count)
        {
            num = _sentChatHistory.Count - 1;
        }

        _sentChatHistoryIndex = num;
        string text = _sentChatHistory[num];
        afs.Text = text;
        afs.CursorPosition = text.Length;
        ScreenReader.Announce(string.Format(LangManager.Get(Strings.Chat.HistoryEntry), text, num + 1, _sentChatHistory.Count));
    }

    private void OnSendTapped(object sender, EventArgs e)
    {
        // Entry senders return here, because entries reach the send path through
        // OnChatEntryCompleted.
        if (sender is Entry)
        {
            return;
        }

        OnSendButtonClicked();
    }

    private void OnChatEntryCompleted(object sender, EventArgs e)
    {
        OnSendButtonClicked();
    }

    private void SendChatText(string text, string whisperTarget = "")
    {
        // The panel is hidden and both entries are cleared before anything is sent, so early
        // returns also leave the input closed.
        HideChatInputPanel();
        InputManager.IsChatVisible = false;
        ClearEntriesSilently(new Entry[] { aft, afs });

        if (!string.IsNullOrWhiteSpace(text))
        {
            // Text that starts with '#' goes out as it is, whatever chat category is selected.
            if (text != null && text.StartsWith('#'))
            {
                NetworkManager.SendPacket("gu " + text, 0, true);
                return;
            }

            string key = _chatCats[_chatCatIndex];

            if (text != null && text.StartsWith('!'))
            {
                // The whisper syntax is "!name message", split at the first space. For example,
                // "!Bob hi there" sends "hi there" to Bob. A missing name or an empty message
                // plays an error and announces the usage text.
                string[] wparts = text.Split(' ', 2);
                string targetName = wparts[0].Substring(1).Trim();
                string whisperMsg = wparts.Length == 2 ? wparts[1].Trim() : string.Empty;
                if (targetName.Length > 0 && whisperMsg.Length > 0)
                {
                    NetworkManager.SendPacket("fw " + targetName + "\n" + whisperMsg, 0, true);
                }
                else
                {
                    AudioManager.Play2D(Sounds.Error, 1f, loop: false, SoundGroup.Sfx);
                    ScreenReader.Announce(LangManager.Get(Strings.Chat.Usage));
                }
                return;
            }

            if (key == Strings.Common.All)
            {
                return;
            }

            if (key == Strings.Chat.WhisperKey)
            {
                if (!string.IsNullOrWhiteSpace(whisperTarget))
                {
                    NetworkManager.SendPacket("fw " + whisperTarget + "\n" + text, 0, true);
                }
                else
                {
                    ScreenReader.Announce(LangManager.Get(Strings.Entities.WhisperNoTarget));
                }

                return;
            }

            if (key == Strings.Chat.PartyKey)
            {
                // The party, area and global categories add their marker character, '-', '^' or
                // '$', unless the text already starts with it.
                string partyText = text!.StartsWith('-') ? text : '-' + text;
                NetworkManager.SendPacket("gu " + partyText, 0, true);
                return;
            }

            if (key == Strings.Chat.AreaKey)
            {
                string shoutText = text!.StartsWith('^') ? text : '^' + text;
                NetworkManager.SendPacket("gu " + shoutText, 0, true);
                return;
            }
            if (key == Strings.Chat.GlobalKey)
            {
                string globalText = text!.StartsWith('$') ? text : '$' + text;
                NetworkManager.SendPacket("gu " + globalText, 0, true);
                return;
            }

            NetworkManager.SendPacket("gu " + text, 0, true);
        }
    }

    private void OnElementFocused(object sender, FocusEventArgs e)
    {
        if (sender is VisualElement visualElement)
        {
            string description = SemanticProperties.GetDescription(visualElement);
            if (!string.IsNullOrEmpty(description) && Application.Current?.Dispatcher != null)
            {
                // The announcement is queued on the dispatcher instead of spoken inside the focus
                // handler.
                Application.Current.Dispatcher.Dispatch(delegate
                {
                    ScreenReader.Announce(description);
                });
            }
        }
    }

    public void OpenWhisperChatForTarget(string targetName)
    {
        _chatScroll = -1;
        // The chat category is read before the call to the main thread, so the whisper view opens
        // with the category that was active at the time of the call.
        string mode = _chatCats[_chatCatIndex];
        MainThread.BeginInvokeOnMainThread(() => ShowWhisperChat(mode, targetName));
    }

    private bool handleQuickItemKey(int key)
    {
        // Quick keys act only when that inventory slot holds the health potion. Otherwise they
        // return false, so the key can be handled elsewhere.
        ClientInventoryItem? item = Inventory.FirstOrDefault((slot) => slot.SlotIndex == key);
        if (item == null || item.ItemId != Strings.Potions.Health)
        {
            return false;
        }
        RunQuickAction(() => UseItem(key.ToString()));
        return true;
    }

    private void AnnounceChatLine(ChatMessage cm, string line)
    {
        // Messages in the All channel use the general announcer, and other channels use the chat
        // announcer.
        if (cm.Channel == Strings.Common.All)
        {
            ScreenReader.Announce(line);
        }
        else
        {
            ScreenReader.AnnounceChat(line);
        }
    }

    private void AddSystemMessage(string text)
    {
        // Blank text is ignored. System messages go to the All channel and pass through
        // OnChatMessageAdded, so they are logged and trimmed like other chat.
        if (!string.IsNullOrWhiteSpace(text))
        {
            chatMessages.Add(new ChatMessage
            {
                Channel = Strings.Common.All,
                Sender = Strings.Common.System,
                Text = text,
                Timestamp = DateTime.Now.ToString(Strings.Common.Time)
            });
            OnChatMessageAdded();
        }
    }
}
