/*
 * Handles the shop, world-sound, follow-player, pet and voice parts of the main page. Shop actions
 * arrive as '|'-separated strings that either open a nested menu or send a packet and then show
 * the stored shop menu again. Following a player first checks the party list, then looks for a
 * visible entity. If none is found, it sends a where-is request, and the reply is matched against
 * either a pending request (name, time and start position) or the placeholder entity that
 * auto-walk is chasing. Pet status replies are shared by three uses (describe, summon check,
 * menu), so pending flags decide which one consumes each reply.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.Maui.Controls;

namespace Client;

public partial class MainPage : Microsoft.Maui.Controls.ContentPage
{
    // ── Shop ─────────────────────────────────────────────────────────────

    private void UpdateShopTitle()
    {
        // Returns early when there is no shop menu or the shop id is empty.
        if (_shopMenu == null || _shopId.Length == 0)
            return;
        // The title shows the current coin balance, so it must be rebuilt whenever the coin count
        // changes.
        _shopMenu.Title = string.Format(LangManager.Get(c.fx.eai()), ShopDisplayName(_shopId), PlayerController.Coins.ToString(c.fx.btp()));
        // Only redraws when the shop menu is the one on screen; if a confirmation menu is on top,
        // the new title shows when ReturnToShop displays the shop again.
        if (ReferenceEquals(vm, _shopMenu))
            RefreshMenu();
    }

    /// <summary>
    /// Called with false right after a purchase packet is sent, and with true when the player
    /// cancels.
    /// </summary>
    private void ReturnToShop(bool playSound)
    {
        if (playSound) AudioManager.Play2D(c.fx.clc(), 1.0f, false, SoundGroup.Sfx);
        // With no stored shop menu there is nothing to go back to, so the menu is closed instead.
        if (_shopMenu == null)
        {
            CloseMenu(true);
            return;
        }
        ShowMenu(_shopMenu, false, playSound);
    }

    private void ConfirmPurchase(string shopId, string itemId, long price, int quantity)
    {
        string itemName = ClientItemManager.GetItemName(itemId);
        var menu = new GameMenu(LangManager.Get(c.fx.ebz()));
        // Computed as a long so the total for large stacks is kept; for example, price 25 and
        // quantity 4 shows 100. The total is for display only, because the action string below
        // carries only shop, item and quantity.
        long total = price * quantity;
        string text = string.Format(LangManager.Get(c.fx.eca()), itemName, quantity.ToString(c.fx.btp()), total.ToString(c.fx.btp()));
        // The action string holds the shop id, item id and quantity, so the handler for the
        // confirmation needs no saved state.
        menu.AddItem(text, c.fx.bpn(), $"{c.fx.ecb()}{shopId}{c.fx.bqn()}{itemId}{c.fx.bqn()}{quantity}", false);
        // Its action is the same string HandleShopAction compares against to return to the shop
        // with a click sound.
        menu.AddItem(LangManager.Get(c.fx.buk()), c.fx.bpn(), c.fx.ecc(), false);
        ShowMenu(menu, true, true);
    }

    /// <summary>
    /// Returns true when the action was consumed and false otherwise, so other handlers can try it.
    /// Split always yields at least one element, so parts[0] exists even for an empty action.
    /// </summary>
    private bool HandleShopAction(string action)
    {
        string[] parts = action.Split('|');
        string command = parts[0];

        // The third part selects the buy menu or the sell menu. Any other value is forwarded to
        // the server together with the shop id in parts[1].
        if (command == c.fx.ecd())
        {
            if (parts.Length >= 3 && parts[2] == c.fx.ecj())
            {
                OpenNpcBuyMenu(parts[1]);
                return true;
            }
            if (parts.Length >= 3 && parts[2] == c.fx.eck())
            {
                OpenNpcSellMenu(parts[1]);
                return true;
            }
            if (parts.Length < 3)
                return false;
            // Parts from index 2 onward are joined back with the separator string; for parts [cmd,
            // s, a, b], the packet carries s, then a and b joined.
            string rest = string.Join(c.fx.bqn(), parts.Skip(2));
            NetworkManager.SendPacket(c.fx.cmr() + parts[1] + c.fx.bqn() + rest, 0, true);
            return true;
        }

        if (command == c.fx.ecf())
        {
            if (parts.Length < 4)
                return false;
            // Items whose template allows stacks above 1 get a quantity prompt. Unknown templates
            // and single items go straight to confirmation with quantity 1.
            ClientItemTemplate template = ClientItemManager.GetTemplate(parts[2]);
            // If parsing fails, TryParse leaves price at 0, and that value is passed on.
            long.TryParse(parts[3], out long price);
            if (template != null && template.MaxStack > 1)
                AskPurchaseQuantity(parts[1], parts[2], price);
            else
                ConfirmPurchase(parts[1], parts[2], price, 1);
            return true;
        }

        // Forwards parts 1 to 3 as they are, then shows the shop again without a sound.
        if (command == c.fx.ecg())
        {
            if (parts.Length < 4)
                return false;
            NetworkManager.SendPacket($"{c.fx.ecl()}{parts[1]}{c.fx.bqn()}{parts[2]}{c.fx.bqn()}{parts[3]}", 0, true);
            ReturnToShop(false);
            return true;
        }

        if (command == c.fx.ecc())
        {
            ReturnToShop(true);
            return true;
        }

        // Builds a quantity picker. The single-unit entry is always shown; the max entry is added
        // only when parts[3] parses to more than 1, so a value of 0 or unparseable text leaves
        // just the single-unit entry.
        if (command == c.fx.ech())
        {
            if (parts.Length < 4)
                return false;
            int.TryParse(parts[3], out int max);
            var menu = new GameMenu(LangManager.Get(c.fx.ecm()));
            menu.AddItem(string.Format(LangManager.Get(c.fx.ecn()), 1), c.fx.bpn(),
                $"{c.fx.eco()}{parts[1]}{c.fx.bqn()}{parts[2]}{c.fx.doi()}", false);
            if (max > 1)
            {
                menu.AddItem(string.Format(LangManager.Get(c.fx.ecn()), max), c.fx.bpn(),
                    $"{c.fx.eco()}{parts[1]}{c.fx.bqn()}{parts[2]}{c.fx.bqn()}{max}", false);
            }
            menu.AddItem(LangManager.Get(c.fx.bup()), LangManager.Get(c.fx.cgw()), c.fx.buh(), false);
            ShowMenu(menu, true, true);
            return true;
        }

        // After the sale packet, the sell menu for the same shop is rebuilt silently so it
        // reflects the sale.
        if (command == c.fx.ece())
        {
            if (parts.Length < 4)
                return false;
            NetworkManager.SendPacket($"{c.fx.ecp()}{parts[1]}{c.fx.bqn()}{parts[2]}{c.fx.bqn()}{parts[3]}", 0, true);
            ReopenSellMenu(parts[1], false);
            return true;
        }

        if (command == c.fx.eci())
        {
            AnnounceCurrentItem();
            return true;
        }

        // Unknown commands are left for other handlers.
        return false;
    }

    // ── World sounds ─────────────────────────────────────────────────────

    private bool HandleWorldSound(string command, string[] args)
    {
        // Returns false only for a different command. Any malformed message for this command is
        // still consumed (true) and ignored.
        if (command != c.fx.ecq())
            return false;
        // Needs index 6 (the floor) and indices 4 and 5 (the coordinates).
        if (args.Length < 7)
            return true;
        // Only sounds on the player's current Z level are played; a non-integer level drops the
        // sound.
        if (!int.TryParse(args[6], out int z) || z != PlayerController.Z)
            return true;
        // Parsed with the invariant culture, so the result does not depend on the user's locale
        // settings.
        if (!float.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            || !float.TryParse(args[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            return true;

        string kind = args[1];
        // One kind names its sound in args[3], which goes through ResolveSoundName. Three kinds
        // map to fixed sounds, and any other kind gets the fallback value.
        string sound = kind == c.fx.ecr() ? ResolveSoundName(args[3])
            : kind == c.fx.ecs() ? c.fx.cla()
            : kind == c.fx.ect() ? c.fx.dvx()
            : kind == c.fx.ecu() ? c.fx.cev()
            : c.fx.bpn();
        // Skips playback when no sound name was chosen.
        if (sound.Length > 0)
            AudioManager.Play3D(sound, new Vector3(x, y, 0f), 1f, 2f, 60f, false, SoundGroup.Sfx, null, DistanceFalloff.Inverse);
        return true;
    }

    // ── Following players ────────────────────────────────────────────────

    private static string StripNamePrefix(string name)
    {
        // On a case-insensitive prefix match, exactly the first three characters are removed.
        if (!name.StartsWith(c.fx.cjc(), StringComparison.OrdinalIgnoreCase))
            return name;
        return name.Substring(3);
    }

    /// <summary>
    /// Null names are replaced before stripping, and the comparison ignores case, so a prefixed and
    /// an unprefixed form of the same name match.
    /// </summary>
    private static bool NamesMatch(string a, string b) =>
        string.Equals(StripNamePrefix(a ?? c.fx.bpn()), StripNamePrefix(b ?? c.fx.bpn()), StringComparison.OrdinalIgnoreCase);

    private void FollowPlayer(string name)
    {
        // A name not found in the party gives null, which PartyMemberBlockReason rejects. Only
        // online party members on the current map pass.
        string? reason = PartyMemberBlockReason(_partyMembers.FirstOrDefault(m => NamesMatch(m.Name, name)));
        if (reason != null)
        {
            PlayError(reason);
            return;
        }
        // When the player is not visible, the request is recorded with its time and the player's
        // position, so HandleWhereIsReply can discard the reply if it arrives too late or after
        // the player has moved.
        MapEntity? entity = _mapEntities.FirstOrDefault(e => NamesMatch(e.Name, name));
        if (entity == null)
        {
            _pendingFollowName = name;
            _pendingFollowRequestedAt = DateTime.UtcNow;
            _pendingFollowStartX = PlayerController.X;
            _pendingFollowStartY = PlayerController.Y;
            RequestWhereIs(name);
            return;
        }
        StartFollowing(entity, name);
    }

    private void StartFollowing(MapEntity entity, string name)
    {
        // Clears an active beacon target before starting auto-walk.
        if (IsBeaconActive)
            SetBeaconTarget(c.fx.bpn());
        // If auto-walk cannot start, the player hears the generic follow error, and no follow
        // announcement is made.
        if (!StartAutoWalk(entity, AutoAction.Follow, 2d))
        {
            PlayError(c.fx.ecv());
            return;
        }
        ScreenReader.Announce(string.Format(LangManager.Get(c.fx.ecw()), name));
    }

    private void RequestWhereIs(string name)
    {
        // Records the send time, which ResolveFollowTarget uses to limit how often requests go
        // out.
        _lastWhereIsRequestTick = Environment.TickCount64;
        NetworkManager.SendPacket(c.fx.ecx() + name, 0, true);
    }

    private MapEntity ResolveFollowTarget(MapEntity target)
    {
        // A visible entity with the target's name always takes priority over the placeholder.
        MapEntity? visible = _mapEntities.FirstOrDefault(e => NamesMatch(e.Name, target.Name));
        if (visible != null)
            return visible;
        // A new placeholder is made only when the target is not already the placeholder, so the
        // same object is reused while auto-walk chases it.
        if (!ReferenceEquals(target, _followPlaceholder))
        {
            _followPlaceholder = new MapEntity { Name = target.Name, Type = c.fx.cad(), X = target.X, Y = target.Y, Z = target.Z };
            // Resetting the tick to 0 makes the check below send a request at once for the new
            // placeholder.
            _lastWhereIsRequestTick = 0L;
        }
        // Sends at most one request per 1000 ms; with the last request at 5000, nothing is sent at
        // 5600, and a request is sent at 6000.
        if (Environment.TickCount64 - _lastWhereIsRequestTick >= 1000L)
            RequestWhereIs(_followPlaceholder.Name);
        return _followPlaceholder;
    }

    private void HandleWhereIsReply(string[] args)
    {
        string name = args[1];
        string status = args[2];
        // A located reply needs the success status plus integer coordinates at indices 3 and 4.
        bool located = status == c.fx.ecy() && args.Length >= 5
            && int.TryParse(args[3], out _) && int.TryParse(args[4], out _);

        // A matching pending request is cleared before the checks, so a second reply for the same
        // name falls through to the placeholder path instead of being handled as pending.
        if (_pendingFollowName.Length > 0 && NamesMatch(_pendingFollowName, name))
        {
            string pending = _pendingFollowName;
            _pendingFollowName = c.fx.bpn();
            // The reply is dropped silently if more than 3 seconds have passed, the player has
            // moved since the request, has died, or has left game mode.
            if ((DateTime.UtcNow - _pendingFollowRequestedAt).TotalSeconds > 3d || PlayerController.X != _pendingFollowStartX || PlayerController.Y != _pendingFollowStartY
                || isPlayerDead || !InputManager.IsGameMode)
                return;
            if (!located)
            {
                // Two known failure statuses map to specific errors; anything else uses the
                // generic follow error.
                PlayError(status == c.fx.ecz() ? c.fx.edc() : status == c.fx.eda() ? c.fx.edb() : c.fx.ecv());
                return;
            }
            // The placeholder takes the reply's coordinates, and its Z keeps its default value.
            _followPlaceholder = new MapEntity { Name = pending, Type = c.fx.cad(), X = int.Parse(args[3]), Y = int.Parse(args[4]) };
            StartFollowing(_followPlaceholder, pending);
            return;
        }

        // Outside a pending request, a reply only matters while auto-walk is following this
        // placeholder for the same name.
        if (_autoWalkAction != AutoAction.Follow || _followPlaceholder == null || !ReferenceEquals(_autoWalkTarget, _followPlaceholder) || !NamesMatch(_followPlaceholder.Name, name))
            return;
        if (located)
        {
            // Updating the placeholder in place moves the walk target, because ResolveFollowTarget
            // keeps returning this same object.
            _followPlaceholder.X = int.Parse(args[3]);
            _followPlaceholder.Y = int.Parse(args[4]);
            return;
        }
        // A negative reply during a follow stops the walk.
        StopAutoWalk(false);
        PlayError(status == c.fx.ecz() ? c.fx.edc() : c.fx.edb());
    }

    private static string? PartyMemberBlockReason(PartyMember? member)
    {
        // Missing or offline members get one error key, and members on a different map get
        // another; maps are compared trimmed and case-insensitively.
        if (member == null || !member.IsOnline)
            return c.fx.edc();
        if (!string.Equals(member.Map?.Trim(), MapManager.CurrentMapName?.Trim(), StringComparison.OrdinalIgnoreCase))
            return c.fx.edb();
        return null;
    }

    private static void PlayError(string key)
    {
        // Callers pass a localization key, not text; the key is resolved here after the error
        // sound plays.
        AudioManager.Play2D(c.fx.caa(), 0.8f, false, SoundGroup.Sfx);
        ScreenReader.Announce(LangManager.Get(key));
    }

    // ── Pets ─────────────────────────────────────────────────────────────

    private static (string Name, string Owner) ParsePetName(string raw)
    {
        // Skips the first five characters and trims the rest; names of five characters or fewer
        // get the fallback body.
        string body = raw.Length > 5 ? raw.Substring(5).Trim() : c.fx.bpn();
        int hash = body.LastIndexOf('#');
        // Cuts at the last '#' unless it is the first character. For a five-character lead
        // followed by "Rex@Sam#2", the body becomes "Rex@Sam".
        if (hash > 0)
            body = body.Substring(0, hash);
        int at = body.LastIndexOf('@');
        // Splits at the last '@' into name and owner, so "Rex@Sam" gives ("Rex", "Sam"); with no
        // '@', or '@' first, there is no owner.
        if (at <= 0)
            return (body, c.fx.bpn());
        return (body.Substring(0, at), body.Substring(at + 1));
    }

    private static bool IsOwnPet(string raw)
    {
        string owner = ParsePetName(raw).Owner;
        string me = PlayerController.CharName ?? c.fx.bpn();
        // The owner is matched, ignoring case, against both the full character name and the name
        // with the three-character prefix removed.
        string meBare = me.StartsWith(c.fx.cjc(), StringComparison.OrdinalIgnoreCase) ? me.Substring(3) : me;
        return owner.Equals(me, StringComparison.OrdinalIgnoreCase) || owner.Equals(meBare, StringComparison.OrdinalIgnoreCase);
    }

    private static string PetOwnerLabel(string raw)
    {
        if (IsOwnPet(raw))
            return LangManager.Get(c.fx.edd());
        return string.Format(LangManager.Get(c.fx.ede()), ParsePetName(raw).Owner);
    }

    private static string PetSoundPath(string petName, string sound, string fallback)
    {
        // Lowercases the name and turns spaces into underscores, so "Big Rex" becomes "big_rex"
        // before the other replacement.
        string slug = ParsePetName(petName).Name.ToLowerInvariant().Replace(' ', '_').Replace(c.fx.bnq(), c.fx.bpn());
        string path = $"{c.fx.edf()}{slug}{c.fx.brk()}{sound}{c.fx.bpo()}";
        // The cache keeps negative results too, so each path hits the file system and packaged
        // assets only once.
        if (!debugSoundPathCache.TryGetValue(path, out bool exists))
        {
            // Checks the application base directory, a subfolder of it, and then the packaged
            // assets.
            string relative = path.Replace('/', Path.DirectorySeparatorChar);
            exists = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relative))
                || File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, c.fx.bza(), relative))
                || PackagedAssets.Exists(path);
            debugSoundPathCache[path] = exists;
        }
        if (!exists)
            return fallback;
        return path;
    }

    private void PlayPetStep(string petName, MapZone zone, int x, int y, int z)
    {
        string path = PetSoundPath(petName, c.fx.edg(), c.fx.bpn());
        // The fallback passed in marks a missing pet sound; in that case the zone's normal
        // footstep plays at pet volume instead.
        if (path != c.fx.bpn())
        {
            AudioManager.Play3D(path, new Vector3(x, y, z), AudioManager.PetVolume, 1f, 50f, false, SoundGroup.Sfx, null, DistanceFalloff.Inverse);
            return;
        }
        AudioController.PlayFootstep3D(zone, new Vector3(x, y, z), AudioManager.PetVolume);
    }

    private void DescribePet(MapEntity pet)
    {
        // A pet no longer in the entity list gets the not-available error.
        if (!_mapEntities.Contains(pet))
        {
            AudioManager.Play2D(c.fx.caa(), 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(LangManager.Get(c.fx.edh()));
            return;
        }
        // Stats for your own pet come from the server: the describe flag is set, and
        // HandlePetMessage announces the result when the reply arrives.
        if (IsOwnPet(pet.Name))
        {
            _isPetDescribePending = true;
            NetworkManager.SendPacket(c.fx.cic(), 0, true);
            return;
        }
        // Other players' pets are described from local entity data: owner, name, level and HP
        // percent.
        ScreenReader.Announce(string.Format(LangManager.Get(c.fx.edi()),
            PetOwnerLabel(pet.Name), ParsePetName(pet.Name).Name, pet.Level, pet.HpPct));
    }

    private void RequestPetStatus()
    {
        _isPetMenuRequestPending = true;
        NetworkManager.SendPacket(c.fx.cic(), 0, true);
    }

    private bool HandlePetMessage(string command, string[] args)
    {
        // Returns the fallback value for indices past the end, so optional fields never throw.
        string Arg(int index) => index < args.Length ? args[index] : c.fx.bpn();

        if (command == c.fx.edj())
        {
            // A pending menu request takes priority over describe and summon-check, so one reply
            // is never used for both.
            if (_isPetDescribePending && !_isPetMenuRequestPending)
            {
                _isPetDescribePending = false;
                _isPetSummonCheckPending = false;
                // Requires 14 fields, with field 8 equal to the same value ShowPetMenu reads as
                // summoned.
                if (args.Length >= 14 && args[8] == c.fx.bvt())
                {
                    ScreenReader.Announce(string.Format(LangManager.Get(c.fx.edk()),
                        LangManager.Get(c.fx.edd()), args[1], args[3], args[6], args[7]));
                }
                else
                {
                    AudioManager.Play2D(c.fx.caa(), 1f, false, SoundGroup.Sfx);
                    ScreenReader.Announce(LangManager.Get(c.fx.edh()));
                }
                // If the pet menu is open, the reply falls through to refresh it; otherwise it is
                // consumed here.
                if (vm == null || vm.ToggleAction != c.fx.bwv())
                    return true;
            }
            if (_isPetSummonCheckPending && !_isPetMenuRequestPending)
            {
                _isPetSummonCheckPending = false;
                if (args.Length >= 14 && args[8] == c.fx.bvt())
                {
                    ScreenReader.Announce(string.Format(LangManager.Get(c.fx.edl()),
                        LangManager.Get(c.fx.edd()), args[6], args[7]));
                }
                if (vm == null || vm.ToggleAction != c.fx.bwv())
                    return true;
            }
            // Any leftover summon-check flag is cleared once a reply has reached the menu path.
            _isPetSummonCheckPending = false;
            bool menuOpen = vm != null && vm.ToggleAction == c.fx.bwv();
            // A reply that nobody asked for while the menu is closed is ignored.
            if (!menuOpen && !_isPetMenuRequestPending)
                return true;
            _isPetMenuRequestPending = false;
            // A short reply closes any open pet menu and reports that status is not available.
            if (args.Length < 14)
            {
                if (menuOpen)
                    CloseMenu(true);
                AudioManager.Play2D(c.fx.caa(), 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get(c.fx.edm()));
                return true;
            }
            // When the menu is already open, it is rebuilt in place instead of opened fresh.
            ShowPetMenu(args, menuOpen);
            return true;
        }

        if (command == c.fx.edn() && args.Length >= 2)
        {
            string kind = args[1];
            string text;
            if (kind == c.fx.edo())
                text = LangManager.Get(c.fx.edz());
            else if (kind == c.fx.edp())
                text = string.Format(LangManager.Get(c.fx.eei()), LangManager.Get(c.fx.eej() + Arg(2)));
            else if (kind == c.fx.edq())
                text = LangManager.Get(c.fx.eea());
            else if (kind == c.fx.edr())
                text = LangManager.Get(c.fx.eel());
            else if (kind == c.fx.duc())
                text = string.Format(LangManager.Get(c.fx.eeb()), Arg(2));
            else if (kind == c.fx.eds())
                text = string.Format(LangManager.Get(c.fx.eek()), ClientItemManager.GetItemName(Arg(2)));
            else if (kind == c.fx.edt())
                text = LangManager.Get(c.fx.eec());
            else if (kind == c.fx.edu())
                text = LangManager.Get(c.fx.eed());
            else if (kind == c.fx.edv())
                text = string.Format(LangManager.Get(c.fx.eef()), Arg(2));
            else if (kind == c.fx.ecs())
                text = string.Format(LangManager.Get(c.fx.eee()), Arg(2));
            else if (kind == c.fx.edw())
                text = LangManager.Get(c.fx.eeg());
            else if (kind == c.fx.edx())
                text = string.Format(LangManager.Get(c.fx.eeh()), Arg(2));
            else if (kind == c.fx.edy())
                text = args.Length >= 4 ? string.Format(LangManager.Get(Arg(2)), Arg(3)) : LangManager.Get(Arg(2));
            else
                text = c.fx.bpn();

            // These two kinds only play a short sound and return, so any text built above is
            // neither logged nor spoken.
            if (args[1] == c.fx.cpg() || args[1] == c.fx.eem())
            {
                AudioManager.Play2D(c.fx.cdk(), 0.5f, false, SoundGroup.Sfx);
                return true;
            }
            if (args[1] == c.fx.edy())
                AudioManager.Play2D(c.fx.caa(), 1f, false, SoundGroup.Sfx);
            // Text is logged, then spoken through the menu when the pet menu is open, or through
            // the screen reader otherwise.
            if (!string.IsNullOrEmpty(text))
            {
                AddToMessageLog(text);
                if (vm != null && vm.ToggleAction == c.fx.bwv())
                    AnnounceInMenu(text);
                else
                    ScreenReader.Announce(text);
            }
            return true;
        }

        return false;
    }

    private void ShowPetMenu(string[] args, bool refresh)
    {
        // On refresh, the cursor position is kept; a newly opened menu starts at the top.
        int keepIndex = refresh && vm != null ? vm.CurrentIndex : 0;
        string name = args[1];
        int.TryParse(args[3], out int level);
        int.TryParse(args[11], out int autoDelay);
        bool summoned = args[8] == c.fx.bvt();
        bool followOn = args[12] == c.fx.bvt();
        bool hasSkills = args[13] == c.fx.bvt();
        // Missing skill flags are padded with '1' and count as on; "10" becomes "1011", so the
        // four-skill loop below never reads past the end.
        string skillFlags = args[10].PadRight(4, '1');
        int.TryParse(args[9], out int reviveSeconds);

        var menu = new GameMenu(LangManager.Get(c.fx.een())) { ToggleAction = c.fx.bwv() };
        // When field 5 equals the fixed value, a localized text replaces the "field 4, separator,
        // field 5" form.
        string experience = args[5] == c.fx.bvs() ? LangManager.Get(c.fx.eeo()) : args[4] + c.fx.dkp() + args[5];
        menu.AddItem(string.Format(LangManager.Get(c.fx.eep()), name, level, experience), c.fx.bpn(), c.fx.btx(), false);
        menu.AddItem(string.Format(LangManager.Get(c.fx.eeq()), args[6], args[7]), c.fx.bpn(), c.fx.btx(), false);
        // A revive countdown takes precedence; otherwise a field 7 equal to that same value adds a
        // different status line.
        if (reviveSeconds > 0)
            menu.AddItem(string.Format(LangManager.Get(c.fx.eer()), reviveSeconds), c.fx.bpn(), c.fx.btx(), false);
        else if (args[7] == c.fx.bvs())
            menu.AddItem(LangManager.Get(c.fx.ees()), c.fx.bpn(), c.fx.btx(), false);
        menu.AddItem(LangManager.Get(summoned ? c.fx.eeu() : c.fx.eet()), c.fx.bpn(), c.fx.eev(), false);
        menu.AddItem(LangManager.Get(c.fx.eew()), LangManager.Get(c.fx.eex()), c.fx.eey(), false);
        if (hasSkills)
        {
            for (int i = 0; i < 4; i++)
            {
                // Each skill row's action ends with its index from 0 to 3, which the server
                // receives through HandlePetMenuAction.
                menu.AddItem(LangManager.Get(c.fx.eej() + i.ToString()) + c.fx.boa()
                        + LangManager.Get(skillFlags[i] == '1' ? c.fx.dli() : c.fx.dlh()),
                    LangManager.Get(c.fx.eez()), c.fx.efa() + i.ToString(), false);
            }
            string delayText = autoDelay > 0 ? autoDelay.ToString() + c.fx.cbd() : LangManager.Get(c.fx.dlh());
            // The action carries the current delay, which HandlePetMenuAction reads back to decide
            // the new value.
            menu.AddItem(LangManager.Get(c.fx.efb()) + c.fx.boa() + delayText, LangManager.Get(c.fx.efc()),
                c.fx.efd() + autoDelay.ToString(), false);
        }
        menu.AddItem(LangManager.Get(c.fx.efe()) + c.fx.boa() + LangManager.Get(followOn ? c.fx.dli() : c.fx.dlh()),
            c.fx.bpn(), c.fx.eff(), false);
        menu.AddItem(LangManager.Get(c.fx.bup()), LangManager.Get(c.fx.cgw()), c.fx.buh(), false);
        menu.OnAdjust = OnPetMenuAdjust;
        // A refresh passes false for both flags that a fresh open passes as true.
        ShowMenu(menu, !refresh, !refresh);
        if (refresh && vm != null)
        {
            // The index is clamped because the row count changes with the summon, skill and revive
            // rows.
            vm.CurrentIndex = Math.Min(keepIndex, vm.Items.Count - 1);
            RefreshMenu();
            if (_isPetItemReannouncePending)
                AnnounceCurrentItem();
        }
        // The reannounce flag is always cleared, whether or not this was a refresh.
        _isPetItemReannouncePending = false;
    }

    private bool HandlePetMenuAction(string action)
    {
        if (action.StartsWith(c.fx.efg()))
        {
            AudioManager.Play2D(c.fx.cdk(), 1f, false, SoundGroup.Sfx);
            // Skill and follow toggles set the flag, so the refreshed menu reads out the changed
            // row.
            _isPetItemReannouncePending = action.StartsWith(c.fx.efa()) || action == c.fx.eff();
            NetworkManager.SendPacket(c.fx.efh() + action, 0, true);
            return true;
        }
        if (action.StartsWith(c.fx.efd()))
        {
            // Reads the number after the first 14 characters as the current delay. It toggles
            // between 0 and 30: a current delay of 15 sends 0, and 0 sends 30.
            int.TryParse(action.Substring(14), out int current);
            AudioManager.Play2D(c.fx.cdk(), 1f, false, SoundGroup.Sfx);
            _isPetItemReannouncePending = true;
            NetworkManager.SendPacket($"{c.fx.efi()}{(current > 0 ? 0 : 30)}", 0, true);
            return true;
        }
        return false;
    }

    // ── Character voices ─────────────────────────────────────────────────

    private void MaybePlayChatVoice(string speaker, string message, Vector3 position)
    {
        // Messages with a certain start, or equal to one fixed string, are never voiced.
        if (message.StartsWith(c.fx.efj(), StringComparison.Ordinal) || message == c.fx.ccz())
            return;
        // NextDouble is below 0.3 about 30% of the time, so roughly three chat lines in ten get a
        // voice.
        if (Random.Shared.NextDouble() >= 0.3)
            return;
        PlayVoice(speaker, VoiceCue.Talk, position);
    }

    private void PlayVoice(string speaker, VoiceCue cue, Vector3 position)
    {
        if (!_voicesEnabled)
            return;
        bool self = IsSelf(speaker);
        // The player's own yell is never voiced.
        if (self && cue == VoiceCue.Yell)
            return;
        if (!TryGetVoicePrefix(speaker, self, out string prefix))
            return;
        string path = c.fx.efk() + prefix + VoiceCueSuffix(cue);
        // Your own voice plays in 2D; other speakers play at their position, with the fifth
        // argument set to 60 for yells and 40 otherwise.
        if (self)
        {
            AudioManager.Play2D(path, 0.85f, false, SoundGroup.Sfx);
            return;
        }
        AudioManager.Play3D(path, position, 0.85f, 2f, cue == VoiceCue.Yell ? 60f : 40f, false, SoundGroup.Sfx, null, DistanceFalloff.Inverse);
    }

    private static bool IsSelf(string name) => NamesMatch(name, PlayerController.CharName);

    /// <summary>
    /// Class and gender come from the player, or from the visible entity with the same name. Both
    /// must have a slug mapping, and the prefix is class slug, separator, gender slug, separator.
    /// </summary>
    private bool TryGetVoicePrefix(string speaker, bool self, out string prefix)
    {
        prefix = c.fx.bpn();
        string className, gender;
        if (self)
        {
            className = PlayerController.ClassName;
            gender = PlayerController.Gender;
        }
        else
        {
            MapEntity? entity = _mapEntities.Find(e => NamesMatch(e.Name, speaker));
            if (entity == null)
                return false;
            className = entity.ClassName;
            gender = entity.Gender;
        }
        if (!_voiceClassSlugs.TryGetValue(className, out string? classSlug))
            return false;
        if (!_voiceGenderSlugs.TryGetValue(gender, out string? genderSlug))
            return false;
        prefix = classSlug + c.fx.brk() + genderSlug + c.fx.brk();
        return true;
    }
}
