namespace Client;

/// <summary>
/// The world's keys, menus and entity packets: the world actions InputManager raises
/// that HandleAction leaves, the menu actions of the map navigation, death and skills menus, and
/// what an entity's arrival or departure means for the beacon, ground-item loops and nearby players.
/// </summary>
public partial class MainPage
{
    /// <summary>
    /// The scan keys are InputManager's own action names (ScanDirection compares them). Enter acts
    /// on the focused entity (with none focused it talks to the nearest NPC), Shift+X walks up to it, Space attacks it, Home toggles the beacon, End
    /// the target speech, Tab opens the skills menu; F1–F12 and the number row use their hotkeys
    /// (F1..F12, N1..N10: the names AssignHotkey gives). Shift+C opens the character sheet.
    /// </summary>
    private void HandleWorldAction(string action)
    {
        if (action == c.fx.bxl() || action == c.fx.bxm() || action == c.fx.bxn() || action == c.fx.bxo()) ScanDirection(action);
        else if (action == "Confirm") { if (_currentTarget == null) PlayerController.InteractWithNPC(); else InteractWithFocusedEntity(); }
        else if (action == "ActionShiftX") { if (_currentTarget != null) ApproachEntity(_currentTarget); }
        else if (action == "ActionSpace") DoAttack();
        else if (action == "ActionHome") ToggleEntityNavigation();
        else if (action == "ActionEnd") ToggleTargetSpeech();
        else if (action == "ActionTabPlain") { ShowSkillsMenu(); AnnounceCurrentMenuItem(); }
        else if (action.StartsWith("ActionF")) UseHotkey(action["Action".Length..]);
        else if (action.StartsWith("ActionNumber")) UseHotkey("N" + action["ActionNumber".Length..]);
        else if (action == "ActionShiftC") ToggleUI(UIMenuActions.ToggleBackAttributesMenu);
    }

    /// <summary>The actions of the map navigation, death, party, friends, player and character sheet menus, and the skills menu (skill rows "SKILL:id", "CLOSE").</summary>
    private bool HandleWorldMenuAction(string actionId)
    {
        if (HandleMapNavigationAction(actionId) || HandleDeathMenuAction(actionId) || HandleSocialMenuAction(actionId)) return true;
        if (vm?.ToggleAction != "SKILLS") return false;
        CloseGameMenu(true);
        if (actionId.StartsWith("SKILL:")) UseSkill(actionId["SKILL:".Length..]);
        return true;
    }

    /// <summary>
    /// An entity the server reports: a returning name rebinds the beacon, a ground item gets its
    /// loop, a player entering is announced and a known player's step is heard where it lands (a
    /// pet's through PlayPetStep, at the pet volume).
    /// </summary>
    private void OnEntitySeen(MapEntity entity, bool isNew, bool moved)
    {
        if (isNew) OnEntitySpawned(entity);
        if (entity.Type == Strings.Target.Item)
        {
            lock (_groundItemSyncLock) _activeGroundItems[entity.Name] = entity;
            RefreshGroundItemSounds();
        }
        else if (entity.Type == c.fx.cad() && !IsSelf(entity.Name))
        {
            if (isNew)
            {
                _nearbyPlayers.Add(entity);
                TryMoveToNearbyPlayer(entity);
            }
            else if (moved && entity.Name.StartsWith(c.fx.bzt(), StringComparison.OrdinalIgnoreCase))
                PlayPetStep(entity.Name, MapManager.CheckCollision(entity.X, entity.Y, entity.Z), entity.X, entity.Y, entity.Z);
            else if (moved)
                AudioController.PlayFootstep3D(MapManager.CheckCollision(entity.X, entity.Y, entity.Z), new System.Numerics.Vector3((float)entity.PX, (float)entity.PY, entity.Z));
        }
    }

    /// <summary>An entity gone from the map (killed, picked up, out of sight).</summary>
    private void OnEntityGone(string name)
    {
        OnEntityDespawned(name);
        RemoveGroundItem(name);
        _nearbyPlayers.RemoveAll(e => e.Name == name);
    }
}
