/*
 * Gives each cue a relative .ogg path under sfx/. These paths differ in folder and format from the
 * Audio/... .mp3 paths of Sounds and SoundPaths, so a cue here and a cue there do not share a file
 * even when their names match.
 */
namespace Client;

/// <summary>Sound paths played by the guild, notice, health and item cues (MainPage.GuildAndMarket.cs).</summary>
public static class SoundRegistry
{
    /// <summary>
    /// Packet holds the plain notice file and Notice holds the continued one, so pick a cue by its
    /// path rather than its name.
    /// </summary>
    public const string Packet = "sfx/notice.ogg";
    public const string Notice = "sfx/notice_continued.ogg";
    public const string Alert = "sfx/alert.ogg";
    public const string Warning = "sfx/warning.ogg";
    public const string MenuMove = "sfx/menu_move.ogg";
    public const string CasinoChat = "sfx/casino_chat.ogg";
    public const string HealthCritical = "sfx/health_critical.ogg";
    public const string HealthLow = "sfx/health_low.ogg";
    public const string HealthWarning = "sfx/health_warning.ogg";
    public const string PlayerDeath = "sfx/player_death.ogg";
    public const string InputLimit = "sfx/input_limit.ogg";
    public const string ItemGeneric = "sfx/item_generic.ogg";
    public const string ItemConsumable = "sfx/item_consumable.ogg";
    public const string ItemWeapon = "sfx/item_weapon.ogg";
    public const string ItemArmor = "sfx/item_armor.ogg";
    public const string EquipItem = "sfx/equip_item.ogg";
    /// <summary>
    /// Knight, mage and priest each have their own weapon-equip file, and EquipWeapon is a separate
    /// generic one.
    /// </summary>
    public const string EquipKnightWeapon = "sfx/equip_knight_weapon.ogg";
    public const string EquipMageWeapon = "sfx/equip_mage_weapon.ogg";
    public const string EquipPriestWeapon = "sfx/equip_priest_weapon.ogg";
    public const string EquipWeapon = "sfx/equip_weapon.ogg";
    public const string EquipShoes = "sfx/equip_shoes.ogg";
    public const string EquipArmor = "sfx/equip_armor.ogg";
}
