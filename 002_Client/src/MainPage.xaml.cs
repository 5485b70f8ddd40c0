/*
 * Handles client-side game events for the main page. Server packets about movement, combat, death
 * and rewards become entity updates, positional or flat sounds, screen reader announcements and
 * chat entries. A target speech mode keeps a one-second timer running while a target key is
 * tracked, and it reports that key and the facing angle to the server when it starts and on each
 * successful refresh. Combat sound packets record a hit kind per name for two seconds, and later
 * combat results use it to pick reaction and miss sounds. Death sets isPlayerDead and opens a
 * strict modal menu whose actions send revive requests; a later stats update with HP above zero
 * revives the player and closes that menu.
 */
using System.Globalization;
using System.Numerics;

namespace Client;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Tries up to three times to put the text on the Windows clipboard and returns true on the
    /// first attempt where SetContent succeeds, or false after the third failure.
    /// </summary>
    private bool TrySetClipboardText(string text, string source)
    {
        // Only the text length is logged here, not the text itself.
        Console.WriteLine($"[A11Y][Clipboard] {source} requested set length={text.Length}");

        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                var data = new Windows.ApplicationModel.DataTransfer.DataPackage
                {
                    RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy
                };
                data.SetText(text);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);

                try
                {
                    // Flush asks Windows to keep the data after this app exits; a failure here is
                    // only logged and the attempt still counts as a success, because the content
                    // is already set.
                    Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
                }
                catch (Exception flushEx)
                {
                    Console.WriteLine($"[A11Y][Clipboard] {source} flush waarschuwing: {flushEx.GetType().Name}: {flushEx.Message}");
                }

                Console.WriteLine($"[A11Y][Clipboard] {source} succeeded attempt={attempt}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[A11Y][Clipboard] {source} failed attempt={attempt}: {ex.GetType().Name}: 0x{ex.HResult:X8}: {ex.Message}");
                // The 50 ms pause happens only between attempts, so a third failure returns false
                // at once.
                if (attempt < 3)
                    Thread.Sleep(50);
            }
        }

        return false;
    }

    /// <summary>
    /// Turns a target key into a spoken label by its prefix, compared case-insensitively; any
    /// unrecognised key is returned unchanged.
    /// </summary>
    private static string GetMapAnnouncementItem(string targetKey)
    {
        if (targetKey.StartsWith(ItemEntity.NoGroundTarget, StringComparison.OrdinalIgnoreCase))
            return LangManager.Get("no_items_at_map_position");

        if (targetKey.StartsWith("ITEM:", StringComparison.OrdinalIgnoreCase))
        {
            // The third colon-separated part is the item id, so "ITEM:a:b" names item b, while a
            // key with fewer than three parts is announced as no items.
            var targetParts = targetKey.Split(':');
            if (targetParts.Length < 3)
                return LangManager.Get("no_items_at_map_position");

            return ClientItemManager.GetItemName(targetParts[2]);
        }

        if (targetKey.StartsWith("MOB:", StringComparison.OrdinalIgnoreCase))
            return GetMobTargetLabel(targetKey);

        if (targetKey.StartsWith("CHAR:", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the five-character prefix, trims, and cuts at the last '#': "CHAR: Hero#12"
            // gives "Hero". A '#' at index 0 is kept, because only separatorIndex > 0 cuts.
            var targetName = targetKey[5..].Trim();
            var separatorIndex = targetName.LastIndexOf('#');
            return separatorIndex > 0 ? targetName[..separatorIndex] : targetName;
        }

        return targetKey;
    }

    /// <summary>
    /// Builds Audio/&lt;entity folder&gt;/&lt;name&gt;.mp3 and returns the fallback path when that
    /// file cannot be found.
    /// </summary>
    private static string GetDebugSoundPath(string folderKey, string name, string fallback)
    {
        var path = $"Audio/{GetSoundFolderForEntity(folderKey)}/{name}.mp3";
        return PathExists(path) ? path : fallback;
    }

    /// <summary>
    /// Checks the app base directory, then Resources/Raw under it, then packaged assets. Both found
    /// and missing results are cached per path, so a path is only looked up once.
    /// </summary>
    private static bool PathExists(string path)
    {
        if (debugSoundPathCache.TryGetValue(path, out var cached))
            return cached;

        // Slashes are converted only for the file system checks; the packaged asset lookup gets
        // the original forward-slash path.
        var localPath = path.Replace('/', Path.DirectorySeparatorChar);
        var exists = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, localPath))
                     || File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Raw", localPath))
                     || PackagedAssets.Exists(path);

        debugSoundPathCache[path] = exists;
        return exists;
    }

    /// <summary>
    /// A second press stops active speech. Otherwise the current target is used only if it is still
    /// in localEntities: items start plain target speech and mobs or characters start combat target
    /// speech. Anything else falls back to the nearest entity, and nothing happens when none is
    /// found.
    /// </summary>
    private void ToggleTargetSpeech()
    {
        if (isPlayerDead)
            return;

        if (isTargetSpeechActive)
        {
            StopTargetSpeech("");
            return;
        }

        var target = currentTargetEntity;
        // Contains guards against a stale target that has already left the nearby list; such a
        // target falls through to the nearest-entity search.
        var isTargetNearby = target != null && localEntities.Contains(target);
        if (isTargetNearby && target.Type == "ITEM")
        {
            StartTargetSpeechForEntity(target);
            return;
        }

        if (isTargetNearby && (target.Type == "MOB" || target.Type == "CHAR"))
        {
            StartCombatTargetSpeech(target);
            return;
        }

        var nearestEntity = FindNearestTargetEntity();
        if (nearestEntity != null)
            StartTargetSpeechForEntity(nearestEntity);
    }

    /// <summary>
    /// Sends the new key to the server at once instead of waiting for the first tick.
    /// </summary>
    private void StartTargetSpeech(string targetKey)
    {
        isTargetSpeechActive = true;
        targetSpeechTargetKey = targetKey;
        SendDebugModeTargetUpdate();

        // The timer is created once and reused, so the tick handler is subscribed only one time
        // across any number of starts.
        if (targetSpeechTimer == null)
        {
            targetSpeechTimer = Dispatcher.CreateTimer();
            targetSpeechTimer.Interval = TimeSpan.FromMilliseconds(1000);
            targetSpeechTimer.Tick += OnTargetSpeechTimerTick;
        }

        targetSpeechTimer.Start();
    }

    /// <summary>
    /// Returns early when speech is already inactive, so the many packet handlers that call this
    /// can do so freely. An empty messageKey stops speech silently.
    /// </summary>
    private void StopTargetSpeech(string messageKey)
    {
        if (!isTargetSpeechActive)
            return;

        isTargetSpeechActive = false;
        targetSpeechTargetKey = "";
        targetSpeechTimer?.Stop();

        // Follow-target navigation depends on the tracked target, so it ends together with target
        // speech.
        if (navigationMode == NavigationMode.FollowTarget)
            StopNavigation(false);

        if (!string.IsNullOrEmpty(messageKey))
            ScreenReader.Announce(LangManager.Get(messageKey));
    }

    /// <summary>
    /// Checks run in order: an inactive state only stops the timer; death, lost connection or
    /// leaving game mode stop speech silently; and a target missing from localEntities stops it
    /// with the target_speech_lost message.
    /// </summary>
    private void RefreshTargetSpeechTimer()
    {
        if (!isTargetSpeechActive)
        {
            targetSpeechTimer?.Stop();
            return;
        }

        if (isPlayerDead || ConnectionLost)
        {
            StopTargetSpeech("");
            return;
        }

        if (!InputManager.IsGameMode)
        {
            StopTargetSpeech("");
            return;
        }

        var localNearEntity = localEntities.FirstOrDefault(IsSameTargetEntity);
        if (localNearEntity == null)
        {
            StopTargetSpeech("target_speech_lost");
            return;
        }

        // When no announcement can be built for the entity, this refresh ends without a cue or a
        // server update, but speech stays active.
        if (!TryBuildDebugModeAnnouncementForEntity(localNearEntity))
            return;

        // The positional cue at the entity's coordinates plays only when TryEnsureTargetSpeech
        // returns false.
        if (!TryEnsureTargetSpeech())
            PlayTargetSpeechCue(localNearEntity.PX, localNearEntity.PY);

        SendDebugModeTargetUpdate();
    }

    /// <summary>
    /// Formats the packet as &lt;DBGTGT&gt;key|angle, using the invariant culture and at most two
    /// decimals. Key MOB:7 at angle 45.5 gives &lt;DBGTGT&gt;MOB:7|45.5, and a whole angle of 90 is
    /// written as 90.
    /// </summary>
    private void SendDebugModeTargetUpdate()
    {
        var facingAngle = PlayerController.FacingAngle.ToString("0.##", CultureInfo.InvariantCulture);
        NetworkManager.SendPacket("<DBGTGT>" + targetSpeechTargetKey + "|" + facingAngle, 0, true);
    }

    /// <summary>
    /// Parses with the invariant culture, so "1.5" reads the same in any locale. A field that fails
    /// to parse stays 0, and Z is always 0.
    /// </summary>
    private static Vector3 ParseDebugVector(string x, string y)
    {
        float.TryParse(x, CultureInfo.InvariantCulture, out var parsedX);
        float.TryParse(y, CultureInfo.InvariantCulture, out var parsedY);
        return new Vector3(parsedX, parsedY, 0f);
    }

    /// <summary>
    /// Returns true when the command is one of the handled kinds. Unknown commands and most packets
    /// with too few fields return false, but a short MOV still returns true. Fields after the
    /// command start at ss[1].
    /// </summary>
    private bool HandleMovementPacket(string comm, string[] ss)
    {
        switch (comm)
        {
            case "MOV":
            {
                // MOV needs a name, HP percent, name colour and enemy flag; an unknown entity name
                // is ignored but the packet still counts as handled.
                if (ss.Length < 5)
                    return true;

                var entity = localEntities.Find(e => e.Name == ss[1]);
                if (entity != null)
                {
                    if (int.TryParse(ss[2], out var mHp))
                        entity.HpPct = mHp;

                    entity.NameColor = ss[3];
                    entity.IsEnemy = ss[4] == "1";
                    // Class and gender are optional and are only read when at least seven fields
                    // are present.
                    if (ss.Length >= 7)
                    {
                        entity.ClassName = ss[5];
                        entity.Gender = ss[6];
                    }
                }
                return true;
            }
            case "CMP":
            {
                if (ss.Length < 3)
                    return false;

                var entity = localEntities.Find(e => e.Name == ss[1]);
                if (entity != null && int.TryParse(ss[2], out var cmpHp))
                    entity.HpPct = cmpHp;
                return true;
            }
            case "TIK":
            {
                if (ss.Length < 2)
                    return false;

                if (long.TryParse(ss[1], out var tikSeconds))
                {
                    // The remaining seconds are announced and also stored in the System chat
                    // channel, which is then marked unread.
                    var timeText = string.Format(LangManager.Get("game_tick_left"), tikSeconds);
                    ScreenReader.Announce(timeText);
                    chatMessages.Add(new ChatMessage
                    {
                        Channel = "System",
                        Sender = "",
                        Text = timeText,
                        Timestamp = DateTime.Now.ToString("HH:mm")
                    });
                    MarkSystemChannelUnread();
                }
                return true;
            }
            case "CMBRESULT":
                HandleCombatResultPacket(ss);
                return true;
            case "CMBSOUND":
            {
                if (ss.Length < 6)
                    return false;

                // The kind is stored before the sound is chosen so that combat result packets
                // arriving within two seconds can pick matching reaction sounds.
                RememberHitKind(ss[1], ss[2]);

                string soundPath;
                // Kinds with an entity-specific sound use the entity folder's hit.mp3 when it
                // exists. Otherwise critical falls back to a random hit sound and magic to
                // miss.mp3, and unknown kinds, including pet, fall to hit.mp3.
                switch (ss[2])
                {
                    case "normal":
                        soundPath = GetRandomHitSound();
                        break;
                    case "miss":
                        soundPath = "Audio/Combat/miss.mp3";
                        break;
                    case "block":
                        soundPath = "Audio/Combat/block.mp3";
                        break;
                    case "skill":
                        soundPath = GetDebugSoundPath(ss[1], "hit", "Audio/Combat/hit.mp3");
                        break;
                    case "critical":
                        soundPath = GetDebugSoundPath(ss[1], "hit", GetRandomHitSound());
                        break;
                    case "magic":
                        soundPath = GetDebugSoundPath(ss[1], "hit", "Audio/Combat/miss.mp3");
                        break;
                    default:
                        soundPath = "Audio/Combat/hit.mp3";
                        break;
                }

                // Pet hits use the pet sound scaled by PetVolume and return before the hit effect,
                // so pets show no hit effect.
                if (ss[2] == "pet")
                {
                    AudioManager.Play3D(GetPetSoundPath(ss[1], "hit", "Audio/Combat/hit.mp3"), ParseDebugVector(ss[3], ss[4]), 0.9f * AudioManager.PetVolume, 2f, 40f, false, SoundGroup.Sfx, null, DistanceFalloff.Inverse);
                    return true;
                }

                // The local player hears a flat sound; other entities are placed at the packet's x
                // and y with a 2 to 40 inverse falloff.
                if (IsLocalPlayer(ss[1]))
                    AudioManager.Play2D(soundPath, 0.9f, false, SoundGroup.Sfx);
                else
                    AudioManager.Play3D(soundPath, ParseDebugVector(ss[3], ss[4]), 0.9f, 2f, 40f, false, SoundGroup.Sfx, null, DistanceFalloff.Inverse);

                ShowEntityHitEffect(ss[1], ss[2], ParseDebugVector(ss[3], ss[4]));
                return true;
            }
            case "ENTITYREMOVED":
            {
                if (ss.Length < 5)
                    return false;

                AudioManager.Play3D(GetDebugSoundPath(ss[1], "death", "Audio/Combat/death.mp3"), ParseDebugVector(ss[2], ss[3]), 1f, 2f, 60f, false, SoundGroup.Sfx, null, DistanceFalloff.Inverse);
                // Target speech stops first if the removed entity is the tracked key, compared
                // case-insensitively. The entity is then dropped from localEntities by exact name
                // match and its remaining state is cleared.
                if (ss[1].Equals(targetSpeechTargetKey, StringComparison.OrdinalIgnoreCase))
                    StopTargetSpeech("");

                localEntities.RemoveAll(e => e.Name == ss[1]);
                OnEntityGone(ss[1]);
                ForgetEntityState(ss[1]);
                return true;
            }
            case "ENTITYHEALTH":
            {
                if (ss.Length < 5)
                    return false;

                HandleEntityHealthPacket(ss);
                return true;
            }
            case "ENTITYDEAD":
            {
                if (ss.Length < 5)
                    return false;

                // Unlike ENTITYREMOVED, this plays the generic death sound and leaves the entity
                // in localEntities.
                AudioManager.Play3D("Audio/Combat/death.mp3", ParseDebugVector(ss[2], ss[3]), 1f, 2f, 60f, false, SoundGroup.Sfx, null, DistanceFalloff.Inverse);
                ShowEntityEffect(ss[1], EntityEffect.Death, ParseDebugVector(ss[2], ss[3]));
                if (ss[1].Equals(targetSpeechTargetKey, StringComparison.OrdinalIgnoreCase))
                    StopTargetSpeech("");
                return true;
            }
            case "PLAYERDIE":
            {
                if (ss.Length < 5)
                    return false;

                HandlePlayerDeath(ss[1], ss[2], ss[3], ss[4] == "1");
                return true;
            }
            case "PLAYER_STATS":
            {
                if (ss.Length < 7)
                    return false;

                // Stats arrive in the order HP, max HP, MP, max MP, SP, max SP;
                // OnPlayerStatsChanged then runs, which can also revive a dead player.
                PlayerController.Hp = int.Parse(ss[1]);
                PlayerController.MaxHp = int.Parse(ss[2]);
                PlayerController.Mp = int.Parse(ss[3]);
                PlayerController.MaxMp = int.Parse(ss[4]);
                PlayerController.Sp = int.Parse(ss[5]);
                PlayerController.MaxSp = int.Parse(ss[6]);
                OnPlayerStatsChanged();
                return true;
            }
            case "LEVELUP":
            {
                if (ss.Length < 4)
                    return false;

                var levelText = string.Format(LangManager.Get("level_up_announcement"), ss[1], ss[2], ss[3]);
                ScreenReader.Announce(levelText);
                AddCombatChatMessage(levelText);
                return true;
            }
            case "KARMA":
            {
                if (ss.Length < 4)
                    return false;

                PlayerController.Karma = int.Parse(ss[1]);
                PlayerController.NameColor = ss[2];
                var karmaText = string.Format(LangManager.Get("karma_changed"), ss[1]);
                // When the flag is "1" the localized colour name from key name_color_<colour> is
                // appended; colour red reads name_color_red.
                if (ss[3] == "1")
                    karmaText = karmaText + " " + string.Format(LangManager.Get("karma_name_color"), LangManager.Get("name_color_" + ss[2]));

                ScreenReader.Announce(karmaText);
                AddSystemChatMessage(karmaText);
                return true;
            }
            case "DEFEATED":
            {
                if (ss.Length < 2)
                    return false;

                var defeatedText = string.Format(LangManager.Get("enemy_defeated"), GetMapAnnouncementItem(ss[1]));
                ScreenReader.Announce(defeatedText);
                AddCombatChatMessage(defeatedText);
                return true;
            }
            case "PKMODE":
            {
                if (ss.Length < 3)
                    return false;

                PlayerController.PkMode = ss[1] == "1";
                // A non-empty ss[2] is used as a message key and formatted with 30; an empty one
                // falls back to the on or off message for the new mode.
                var pkText = !string.IsNullOrEmpty(ss[2])
                    ? string.Format(LangManager.Get(ss[2]), 30)
                    : LangManager.Get(PlayerController.PkMode ? "pk_mode_on" : "pk_mode_off");
                AudioManager.Play2D(PlayerController.PkMode ? "Audio/Ui/pk_on.mp3" : "Audio/Ui/pk_off.mp3", 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(pkText);
                AddCombatChatMessage(pkText);
                return true;
            }
            case "REWARD":
            {
                if (ss.Length < 3)
                    return false;

                // Sub-kinds are GOLD, ITEM, SKILL, FULL and WEIGHT or LIMIT; any other sub-kind,
                // or ITEM and SKILL without enough fields, is silently accepted. GOLD uses
                // current-culture grouping, so 12500 reads as 12,500 in English.
                if (ss[1] == "GOLD")
                {
                    AudioManager.Play2D("Audio/Ui/gold.mp3", 1f, false, SoundGroup.Sfx);
                    var goldText = string.Format(LangManager.Get("reward_gold"), long.Parse(ss[2]).ToString("N0"));
                    ScreenReader.Announce(goldText);
                    AddSystemChatMessage(goldText);
                }
                else if (ss[1] == "ITEM" && ss.Length >= 4)
                {
                    AudioManager.Play2D(GetItemPickupSound(ss[3]), 1f, false, SoundGroup.Sfx);
                    var itemText = string.Format(LangManager.Get("reward_item"), ClientItemManager.GetItemName(ss[3]), ss[2]);
                    ScreenReader.Announce(itemText);
                    AddSystemChatMessage(itemText);
                }
                else if (ss[1] == "SKILL" && ss.Length >= 5)
                {
                    // The SKILL fields are passed in reverse order: ss[4], then ss[3], then ss[2].
                    HandleSkillReward(ss[4], ss[3], ss[2]);
                }
                else if (ss[1] == "FULL")
                {
                    AudioManager.Play2D("Audio/Ui/error.mp3", 1f, false, SoundGroup.Sfx);
                    ScreenReader.Announce(LangManager.Get("inventory_full"));
                }
                else if (ss[1] == "WEIGHT" || ss[1] == "LIMIT")
                {
                    AudioManager.Play2D("Audio/Ui/error.mp3", 1f, false, SoundGroup.Sfx);
                    ScreenReader.Announce(LangManager.Get(ss[1] == "WEIGHT" ? "reward_too_heavy" : "reward_limit_reached"));
                }
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The sub-kind is in ss[1], and a packet too short for its sub-kind is ignored without any
    /// sound.
    /// </summary>
    private void HandleCombatResultPacket(string[] ss)
    {
        if (ss.Length < 2)
            return;

        switch (ss[1])
        {
            case "safe":
            {
                // Without a supplied key the default safe-zone message is used, and target speech
                // stops because the attack was refused.
                var safeKey = ss.Length >= 3 ? ss[2] : "safe_zone_no_attack";
                AudioManager.Play2D("Audio/Ui/error.mp3", 0.8f, false, SoundGroup.Sfx);
                StopTargetSpeech("");
                ScreenReader.Announce(string.Format(LangManager.Get(safeKey), 30));
                return;
            }
            case "miss":
            {
                if (ss.Length < 4)
                    return;

                // The miss sound depends on the local player's hit kind recorded within the last
                // two seconds.
                AudioManager.Play2D(GetMissSound(), 0.8f, false, SoundGroup.Sfx);
                return;
            }
            case "dodge":
            {
                if (ss.Length < 3)
                    return;

                AudioManager.Play2D("Audio/Combat/dodge.mp3", 0.9f, false, SoundGroup.Sfx);
                return;
            }
            case "evade":
            {
                if (ss.Length < 5)
                    return;

                AudioManager.Play3D("Audio/Combat/dodge.mp3", ParseDebugVector(ss[3], ss[4]), 0.9f, 2f, 40f, false, SoundGroup.Sfx, null, DistanceFalloff.Inverse);
                return;
            }
            case "att":
            {
                // ss[2] is the target key, ss[4] the critical flag, ss[5] the value stored as the
                // target's HP percent, and ss[6] and ss[7] the sound position.
                if (ss.Length < 8)
                    return;

                var isCritical = ss[4] == "1";
                PlayHitSounds(ss[2], isCritical, ParseDebugVector(ss[6], ss[7]));
                var attackText = string.Format(LangManager.Get(isCritical ? "attack_result_critical" : "attack_result"), GetMapAnnouncementItem(ss[2]), ss[3], ss[5]);
                var target = localEntities.Find(e => e.Name == ss[2]);
                if (target != null && int.TryParse(ss[5], out var targetHp))
                    target.HpPct = targetHp;

                // Sounds and the HP update have already happened here, so turning off
                // announcements only silences speech.
                if (!announceOwnAttacks)
                    return;

                ScreenReader.Announce(attackText);
                return;
            }
            case "hit":
            {
                if (ss.Length < 7)
                    return;

                // An incoming hit interrupts automatic movement; only AutoWalk passes true to
                // StopNavigation.
                if (navigationMode == NavigationMode.AutoWalk || navigationMode == NavigationMode.AutoRun || navigationMode == NavigationMode.AutoPath)
                    StopNavigation(navigationMode == NavigationMode.AutoWalk);

                var isCriticalHit = ss[4] == "1";
                // A null position makes these hit sounds play flat, since they happen to the
                // listener.
                PlayHitSounds(PlayerController.CharName, isCriticalHit, null);
                ShowEntityEffect(PlayerController.CharName, EntityEffect.Hurt, Vector3.Zero);
                var hitText = string.Format(LangManager.Get(isCriticalHit ? "hit_received_critical" : "hit_received"), GetMapAnnouncementItem(ss[2]), ss[3]);

                if (!announceIncomingAttacks)
                    return;

                ScreenReader.Announce(hitText);
                return;
            }
            case "blocked":
            {
                if (ss.Length < 4 || !announceIncomingAttacks)
                    return;

                ScreenReader.Announce(string.Format(LangManager.Get("attack_blocked"), ss[2], ss[3]));
                return;
            }
            case "kill":
            {
                if (ss.Length < 3)
                    return;

                StopTargetSpeech("");
                // Target speech always stops on a kill, but the kill is only announced and logged
                // when ss[3] is "1".
                if (ss.Length >= 4 && ss[3] == "1")
                {
                    var killText = string.Format(LangManager.Get("target_killed"), GetMapAnnouncementItem(ss[2]));
                    ScreenReader.Announce(killText);
                    AddCombatChatMessage(killText);
                }
                return;
            }
        }
    }

    private void OnPlayerStatsChanged()
    {
        // Revival runs first so that the low-stamina check below already sees the player as alive.
        if (isPlayerDead && PlayerController.Hp > 0)
            RevivePlayer();

        UpdateVitalsDisplay();

        // Warns when SP is below a fifth of max: with MaxSp 100, SP 19 gives 95 < 100 and plays
        // the sound, while SP 20 gives 100 and does not. The MaxSp > 0 check skips characters
        // without stamina.
        if (!isPlayerDead && PlayerController.MaxSp > 0 && PlayerController.Sp * 5 < PlayerController.MaxSp)
        {
            var now = Environment.TickCount64;
            // Limits the warning to once every 4000 ms of TickCount64.
            if (now - lastLowStaminaSoundAt >= 4000)
            {
                lastLowStaminaSoundAt = now;
                AudioManager.Play2D("Audio/Ui/low_stamina.mp3", 0.7f, false, SoundGroup.Sfx);
            }
        }

        // The status menu is recognised by its localized title, and it is refreshed only while it
        // is open.
        if (activeGameMenu != null && activeGameMenu.Title == LangManager.Get("menu_status"))
            RefreshStatusMenu(true);
    }

    private void HandlePlayerDeath(string killerKey, string goldLossText, string expLossText, bool canReviveHere)
    {
        // The dead flag and HP 0 are set first, so target speech, stats refreshes and
        // ToggleTargetSpeech all treat the player as dead from here on.
        isPlayerDead = true;
        StopTargetSpeech("");
        PlayerController.Hp = 0;
        PlayDeathCue();
        AudioManager.Play2D("Audio/Combat/death.mp3", 1f, false, SoundGroup.Sfx);
        ResetCombatState();

        // A CHAR: killer uses killed_by_player, another killer uses killed_by, and an empty killer
        // uses you_died.
        var deathText = string.IsNullOrEmpty(killerKey)
            ? LangManager.Get("you_died")
            : string.Format(LangManager.Get(killerKey.StartsWith("CHAR:", StringComparison.OrdinalIgnoreCase) ? "killed_by_player" : "killed_by"), GetMapAnnouncementItem(killerKey));

        // A failed parse leaves the loss at 0. Gold loss is only used for the no-loss check below;
        // just the experience loss is announced.
        long.TryParse(goldLossText, out var goldLoss);
        long.TryParse(expLossText, out var expLoss);

        var lossText = "";
        if (expLoss > 0)
            lossText = string.Format(LangManager.Get("death_exp_loss"), expLoss.ToString("N0"));

        if (goldLoss == 0 && expLoss == 0 && string.IsNullOrEmpty(killerKey))
            lossText = LangManager.Get("death_no_loss");

        // Deaths from non-player killers go to the System channel; player kills and deaths without
        // a killer go to the Combat channel.
        if (!string.IsNullOrEmpty(killerKey) && !killerKey.StartsWith("CHAR:", StringComparison.OrdinalIgnoreCase))
            AddSystemChatMessage((deathText + " " + lossText).Trim());
        else
            AddCombatChatMessage((deathText + " " + lossText).Trim());

        // Any exception from closing the dialog is swallowed, so the death menu still opens.
        try
        {
            if (dialogOverlay?.IsVisible ?? false)
                CloseDialogOverlay(null, "");
        }
        catch (Exception)
        {
        }

        // Revive-here is listed only when the server allows it, and index 0 selects the first
        // listed option. The menu is kept in deathMenu so RevivePlayer can close it.
        var menu = new GameMenu(LangManager.Get("you_died"));
        menu.IsStrictModalRequest = true;
        if (canReviveHere)
            menu.AddItem(LangManager.Get("death_revive_here"), "", "revive_here", false);

        menu.AddItem(LangManager.Get("death_return_town"), "", "return_town", false);
        menu.CurrentIndex = 0;
        deathMenu = menu;
        ShowGameMenu(menu, false, true);
    }

    /// <summary>
    /// The revive sound plays only on a real transition from dead. The death menu is closed only if
    /// it is the active menu, and deathMenu is cleared in every case.
    /// </summary>
    private void RevivePlayer()
    {
        if (isPlayerDead)
            AudioManager.Play2D("Audio/Ui/revive.mp3", 1f, false, SoundGroup.Sfx);

        isPlayerDead = false;
        if (deathMenu != null && activeGameMenu == deathMenu)
        {
            deathMenu = null;
            CloseGameMenu(true);
        }

        deathMenu = null;
    }

    /// <summary>
    /// Only sends the revive request; the local revive happens later, when a stats packet reports
    /// HP above zero. Other actions return false.
    /// </summary>
    private bool HandleDeathMenuAction(string action)
    {
        if (action == "return_town")
        {
            NetworkManager.SendPacket("<REVIVE>TOWN", 0, true);
            return true;
        }

        if (action == "revive_here")
        {
            NetworkManager.SendPacket("<REVIVE>HERE", 0, true);
            return true;
        }

        return false;
    }

    private void CheckPlayerRevived()
    {
        if (isPlayerDead && PlayerController.Hp > 0)
            RevivePlayer();
    }

    /// <summary>
    /// Hits on the local player are stored under CharName, so later lookups by CharName find them
    /// whatever name the packet used. Each entry is stamped with TickCount64.
    /// </summary>
    private static void RememberHitKind(string name, string kind)
    {
        var key = IsLocalPlayer(name) ? PlayerController.CharName : name;
        recentHitKinds[key] = (kind, Environment.TickCount64);
    }

    private static string GetRecentHitKind(string name)
    {
        // Entries older than 2000 ms read as empty, and GetHitReactionSound maps that to the
        // generic impact sound.
        if (!recentHitKinds.TryGetValue(name, out var recent) || Environment.TickCount64 - recent.Item2 > 2000)
            return "";

        return recent.Item1;
    }

    private static string GetRandomHitSound()
    {
        // Next(1, 4) returns 1 to 3, choosing hit_1 to hit_3.
        return $"Audio/Combat/hit_{Random.Shared.Next(1, 4)}.mp3";
    }

    private static string? GetHitReactionSound(string kind)
    {
        // Block gets its own impact, normal and critical a random pain sound 1 to 3, heal no
        // sound, and any other kind the generic impact.
        switch (kind)
        {
            case "block":
                return "Audio/Combat/block_impact.mp3";
            case "normal":
            case "critical":
                return $"Audio/Combat/pain_{Random.Shared.Next(1, 4)}.mp3";
            case "heal":
                return null;
            default:
                return "Audio/Combat/impact.mp3";
        }
    }

    private static void PlayHitSounds(string name, bool isCritical, Vector3? position)
    {
        // The reaction sound for the last recorded kind plays first, and a critical adds a second
        // sound on top.
        var reactionSound = GetHitReactionSound(GetRecentHitKind(name));
        if (reactionSound != null)
            PlayCombatSound(reactionSound, position);

        if (isCritical)
            PlayCombatSound("Audio/Combat/critical.mp3", position);
    }

    private static void PlayCombatSound(string path, Vector3? position)
    {
        // With a position the sound plays in 3D with a 2 to 40 inverse falloff; without one it
        // plays flat.
        if (position.HasValue)
        {
            AudioManager.Play3D(path, position.Value, 1f, 2f, 40f, false, SoundGroup.Sfx, null, DistanceFalloff.Inverse);
            return;
        }

        AudioManager.Play2D(path, 1f, false, SoundGroup.Sfx);
    }

    private static string GetMissSound()
    {
        // A swing sound is used only when the local player's last kind within two seconds was
        // normal.
        if (GetRecentHitKind(PlayerController.CharName) == "normal")
            return "Audio/Combat/miss_swing.mp3";

        return "Audio/Combat/miss.mp3";
    }

    /// <summary>
    /// Plays the popup sound, then opens the input with default button labels and no length limit.
    /// </summary>
    private void OpenTextInput(string title, string prompt, string text, bool isPassword, Action<string> callback)
    {
        AudioManager.Play2D("Audio/Ui/popup.mp3", 1f, false, SoundGroup.Sfx);
        ShowTextInput(title, prompt, text, isPassword, callback, null, null, int.MaxValue);
    }

    private void ShowTextInput(string title, string prompt, string text, bool isPassword, Action<string> callback, string? confirmText = null, string? cancelText = null, int maxLength = int.MaxValue)
    {
        // The callback is stored for later use by the confirm handling, and a new input replaces
        // any earlier callback.
        textInputCallback = callback;
        // Null or empty labels fall back to the localized ok and cancel texts.
        var confirmLabel = !string.IsNullOrEmpty(confirmText) ? confirmText : LangManager.Get("ok");
        var cancelLabel = !string.IsNullOrEmpty(cancelText) ? cancelText : LangManager.Get("cancel");

        TextInputTitleLabel.Text = title;
        TextInputPromptLabel.Text = prompt;
        TextInputEntry.Placeholder = prompt;
        TextInputEntry.MaxLength = maxLength;
        TextInputEntry.Text = text;
        TextInputEntry.IsPassword = isPassword;
        TextInputConfirmButton.Text = confirmLabel;
        TextInputCancelButton.Text = cancelLabel;

        // The chat overlay is hidden and game input suspended so that keys go to this input and
        // not to the game.
        if (ChatInputOverlay != null)
            ChatInputOverlay.IsVisible = false;

        TextInputOverlay.IsVisible = true;
        SuspendGameInput();
        // The entry is focused after a 100 ms delay rather than immediately.
        Task.Delay(100).ContinueWith(FocusTextInputEntry);
    }
}
