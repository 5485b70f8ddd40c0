/*
 * Keeps a client-side table of item templates, built from a server payload, and turns those
 * templates into localized text for names, descriptions, requirements, rental time left and stat
 * comparisons. LoadFromPayload fills the shared static Templates dictionary, and every other
 * lookup reads it through GetTemplate or TryGetValue, so until a payload has been loaded they fall
 * back to language keys, raw ids or empty strings. Requirement checks read the player's class,
 * level and stats from PlayerController. All user-facing wording comes from LangManager keys, with
 * values inserted by string.Format.
 */
using System.Globalization;

namespace Client;

public static class ClientItemManager
{
    /// <summary>
    /// Keyed by item id with ordinal, case-sensitive matching. It is shared static state:
    /// LoadFromPayload clears it and refills it, and every lookup in the class reads it.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, ClientItemTemplate> Templates = new();
    /// <summary>
    /// Version of the payload currently loaded. It is only set after a load finishes, and
    /// LoadFromPayload compares against it to skip reloading the same data.
    /// </summary>
    public static string Version { get; private set; } = string.Empty;

    /// <summary>
    /// Parses rows separated by ';', each holding comma-separated columns, and replaces the whole
    /// template table. A repeated call with the same version is a no-op only while the table is
    /// non-empty, so an empty payload is parsed again on the next call. Rows with fewer than 28
    /// columns are skipped. A later row with the same item id overwrites an earlier one.
    /// </summary>
    public static void LoadFromPayload(string version, string payload)
    {
        if (version == Version && Templates.Count > 0)
            return;

        Templates.Clear();
        foreach (var row in payload.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Columns are matched by position, so a comma inside a name or category shifts every
            // later column.
            var p = row.Split(',');
            if (p.Length < 28)
                continue;

            // Numeric columns that fail to parse become 0. ReqLevel and MaxStack are floored at 1.
            // ExpMultiplier becomes 1 when it is missing, zero or negative, so "0" or "abc" in
            // column 26 means no bonus. Classes is a '/'-separated list, for example
            // "Warrior/Mage" gives two entries, and an empty column gives an empty list, which
            // means any class.
            var t = new ClientItemTemplate
            {
                ItemId = p[0],
                Name = p[1],
                Category = p[2],
                NameKey = "Item_" + p[0],
                DescKey = "Item_" + p[0] + "_Desc",
                Slot = Enum.TryParse<ClientEquipSlot>(p[3], true, out var parsedSlot) ? parsedSlot : ClientEquipSlot.None,
                Classes = p[4].Split('/', StringSplitOptions.RemoveEmptyEntries).ToList(),
                ReqLevel = Math.Max(1, ParseInt(5, ref p)),
                ReqLine = p[6].Trim().ToUpperInvariant(),
                ReqStat = ParseInt(7, ref p),
                AtkMin = ParseInt(8, ref p),
                AtkMax = ParseInt(9, ref p),
                MatkMin = ParseInt(10, ref p),
                MatkMax = ParseInt(11, ref p),
                DefBonus = ParseInt(12, ref p),
                MdefBonus = ParseInt(13, ref p),
                AccBonus = ParseInt(14, ref p),
                EvaBonus = ParseInt(15, ref p),
                MaxHpBonus = ParseInt(16, ref p),
                MaxMpBonus = ParseInt(17, ref p),
                RestoreHp = ParseInt(18, ref p),
                RestoreMp = ParseInt(19, ref p),
                RestoreSp = ParseInt(20, ref p),
                MaxStack = Math.Max(1, ParseInt(21, ref p)),
                Bound = ParseInt(24, ref p) != 0,
                RentalDays = ParseInt(25, ref p),
                ExpMultiplier = ParseFloat(26, ref p) > 0f ? ParseFloat(26, ref p) : 1f,
                UseEffect = p[27].Trim(),
            };
            // Equipment is decided only by whether the slot column parsed to a slot other than
            // None. An unknown slot name therefore turns the item into a non-equipment item.
            t.IsEquipment = t.Slot != ClientEquipSlot.None;
            // Stat bonus columns. Payloads without them keep the default zero bonuses
            // via the length guard.
            if (p.Length >= 37)
            {
                // These optional columns are read only when the row has at least 37 columns. A row
                // with between 28 and 36 columns keeps every one of them at the default.
                t.CritPct = ParseFloat(28, ref p);
                t.ArmorPenPct = ParseFloat(29, ref p);
                t.CritDefPct = ParseFloat(30, ref p);
                t.AllStatsBonus = ParseInt(31, ref p);
                t.ResElementPct = ParseFloat(32, ref p);
                t.ResStatusPct = ParseFloat(33, ref p);
                t.HpRegenPct = ParseFloat(34, ref p);
                t.MpRegenPct = ParseFloat(35, ref p);
                t.SpRegenPct = ParseFloat(36, ref p);
            }
            // The attack and magic bonuses are the integer average of min and max, truncated. For
            // example, 10 and 15 gives 12. GetStatComparison shows these values.
            t.AtkBonus = (t.AtkMin + t.AtkMax) / 2;
            t.MatkBonus = (t.MatkMin + t.MatkMax) / 2;
            Templates[t.ItemId] = t;
        }
        // The version is stored only after the table has been rebuilt, so a parse that throws
        // partway does not mark the version as loaded.
        Version = version;
    }

    /// <summary>
    /// int.TryParse without a culture argument uses the current culture, while floats below are
    /// parsed with the invariant culture, so "1.5" reads the same on every locale.
    /// </summary>
    private static int ParseInt(int index, ref string[] parts) => int.TryParse(parts[index], out var value) ? value : 0;
    private static float ParseFloat(int index, ref string[] parts) => float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0f;

    /// <summary>
    /// Order of inventory lists (the inventory menu and the trade item picker): by item name, then
    /// by inventory slot, so equal items stay in slot order.
    /// </summary>
    public static int CompareInventoryItems(ClientInventoryItem a, ClientInventoryItem b)
    {
        // Names come from GetItemName, so items without a template sort by their language text or
        // raw id. Case is ignored using the current culture.
        int byName = string.Compare(GetItemName(a.ItemId), GetItemName(b.ItemId), StringComparison.CurrentCultureIgnoreCase);
        // Ties on name fall back to the inventory slot index. For example, two potions in slots 7
        // and 3 sort as 3 and then 7.
        return byName != 0 ? byName : a.SlotIndex.CompareTo(b.SlotIndex);
    }

    /// <summary>
    /// Fallback order is the template's non-empty name, then the "Item_&lt;id&gt;" language entry,
    /// then the id itself. A null id gives an empty string.
    /// </summary>
    public static string GetItemName(string itemId) => Templates.TryGetValue(itemId ?? string.Empty, out var template) && !string.IsNullOrEmpty(template.Name)
        ? template.Name
        : LangManager.Has("Item_" + itemId) ? LangManager.Get("Item_" + itemId) : itemId ?? string.Empty;

    /// <summary>
    /// A language entry "Item_&lt;id&gt;_Desc" takes priority over generated text. In that case
    /// equipment only gets its class and level requirement appended. Otherwise the description is
    /// assembled from template fields, and an item without a template yields an empty string.
    /// </summary>
    public static string GetItemDescription(string itemId)
    {
        var dynamicDescKey = "Item_" + itemId + "_Desc";
        Templates.TryGetValue(itemId ?? string.Empty, out var template);
        if (LangManager.Has(dynamicDescKey))
        {
            var description = LangManager.Get(dynamicDescKey);
            if (template != null && template.IsEquipment)
                description += ", " + GetEquipRequirement(template);
            return description;
        }
        if (template == null)
            return string.Empty;

        // Generated parts are joined with ", ". For example, a potion restoring 50 HP and bound to
        // the player reads as the restore text followed by the bound text.
        var parts = new System.Collections.Generic.List<string>();
        if (template.IsEquipment)
            parts.Add(GetSlotDisplayName(template.Slot));
        if (template.RestoreHp > 0)
            parts.Add(string.Format(LangManager.Get("ItemRestores"), LangManager.Get("StatHealth"), template.RestoreHp));
        if (template.RestoreMp > 0)
            parts.Add(string.Format(LangManager.Get("ItemRestores"), LangManager.Get("StatMana"), template.RestoreMp));
        if (template.RestoreSp > 0)
            parts.Add(string.Format(LangManager.Get("ItemRestores"), LangManager.Get("StatStamina"), template.RestoreSp));
        var effectKey = "UseEffect_" + template.UseEffect;
        // UseEffect "none" or an empty value adds nothing. Any other value is looked up as
        // "UseEffect_<value>".
        if (!string.IsNullOrEmpty(template.UseEffect) && template.UseEffect != "none")
            parts.Add(LangManager.Get(effectKey));
        // Only multipliers above 1 are mentioned, formatted with at most one decimal, so 1.5 shows
        // as "1.5" and 2.0 as "2".
        if (template.ExpMultiplier > 1f)
            parts.Add(string.Format(LangManager.Get("ItemExpMult"), template.ExpMultiplier.ToString("0.#")));
        // Equipment shows the combined class and level text. Other items list classes only when
        // some are set, and the level only when it is above 1.
        if (template.IsEquipment)
            parts.Add(GetEquipRequirement(template));
        else
        {
            if (template.Classes.Count > 0)
                parts.Add(string.Format(LangManager.Get("ItemClasses"), string.Join(", ", template.Classes.Select(ClassDisplayName))));
            if (template.ReqLevel > 1)
                parts.Add(string.Format(LangManager.Get("ItemLevel"), template.ReqLevel));
        }
        // The stat requirement is shown with the raw uppercase line name, for example "MAGICAL"
        // and 40.
        if (!string.IsNullOrEmpty(template.ReqLine) && template.ReqStat > 0)
            parts.Add(string.Format(LangManager.Get("ItemStatReq"), template.ReqLine, template.ReqStat));
        if (template.RentalDays > 0)
            parts.Add(string.Format(LangManager.Get("ItemRental"), template.RentalDays));
        if (template.Bound)
            parts.Add(LangManager.Get("ItemBound"));
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Builds the class part followed by the level part. An empty class list uses the any-class
    /// text, and the level shown is never below 1.
    /// </summary>
    public static string GetEquipRequirement(ClientItemTemplate t) =>
        (t.Classes.Count > 0
            ? string.Format(LangManager.Get("ItemClasses"), string.Join(", ", t.Classes.Select(ClassDisplayName)))
            : LangManager.Get("ItemAnyClass"))
        + ", " + string.Format(LangManager.Get("ItemLevel"), Math.Max(1, t.ReqLevel));

    /// <summary>
    /// Looks up "Class_&lt;name&gt;" exactly as the name appears in the template, without trimming
    /// or case changes.
    /// </summary>
    public static string ClassDisplayName(string className) => LangManager.Get("Class_" + className);
    /// <summary>
    /// A count is shown only for stackable items, meaning MaxStack above 1, that are not rentals
    /// and whose category is not "Token", ignoring case. Unknown ids never show one.
    /// </summary>
    public static bool ShowsCount(string itemId)
    {
        var template = GetTemplate(itemId);
        return template != null && template.MaxStack > 1 && template.RentalDays <= 0 && !string.Equals(template.Category, "Token", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first unmet requirement as display text, checked in the order class, level and
    /// stat, or an empty string when the player meets all of them. The class match ignores case.
    /// </summary>
    public static string GetMissingRequirement(ClientItemTemplate t)
    {
        if (t.Classes.Count > 0 && !t.Classes.Any(value => value.Equals(PlayerController.ClassName, StringComparison.OrdinalIgnoreCase)))
            return DescribeRequirement("Class", string.Join("/", t.Classes));
        if (PlayerController.Level < t.ReqLevel)
            return DescribeRequirement("Level", t.ReqLevel.ToString());
        if (!string.IsNullOrEmpty(t.ReqLine) && t.ReqStat > 0)
        {
            // An unrecognised ReqLine maps to int.MaxValue, so that stat requirement always counts
            // as met.
            var stat = t.ReqLine switch
            {
                "PHYSICAL" => PlayerController.Pow,
                "AGILE" => PlayerController.Dex,
                "MAGICAL" => PlayerController.Int,
                _ => int.MaxValue,
            };
            if (stat < t.ReqStat)
                return DescribeRequirement("Stat", t.ReqLine + ":" + t.ReqStat);
        }
        return string.Empty;
    }

    /// <summary>
    /// Reason codes are "Class" with a '/'-separated list, "Level", "Reward" and "Stat" with
    /// "LINE:VALUE". Any other code falls back to the generic state text.
    /// </summary>
    public static string DescribeRequirement(string reason, string arg)
    {
        return reason switch
        {
            "Class" => string.Format(LangManager.Get("ClientAppearanceReqClass"), string.Join(", ", arg.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(ClassDisplayName))),
            "Level" => string.Format(LangManager.Get("ClientAppearanceReqLevel"), arg),
            "Reward" => LangManager.Get("ClientAppearanceReqReward"),
            "Stat" => DescribeStatRequirement(arg),
            _ => LangManager.Get("ClientAppearanceReqState"),
        };
    }

    /// <summary>
    /// Splits "LINE:VALUE" at ':'. Without a colon, the value placeholder is filled with an empty
    /// string.
    /// </summary>
    private static string DescribeStatRequirement(string arg)
    {
        var p = arg.Split(':');
        return string.Format(LangManager.Get("ClientAppearanceReqStat"), p[0], p.Length > 1 ? p[1] : string.Empty);
    }

    /// <summary>
    /// expireAt is Unix seconds. Zero or a negative value means no expiry and returns an empty
    /// string.
    /// </summary>
    public static string DescribeRemaining(long expireAt)
    {
        if (expireAt <= 0)
            return string.Empty;
        var span = DateTimeOffset.FromUnixTimeSeconds(expireAt) - DateTimeOffset.UtcNow;
        if (span.TotalSeconds <= 0)
            return LangManager.Get("ItemRentalExpired");
        // Each unit rounds up, so 25 hours shows as 2 days and 90 minutes as 2 hours. Under a
        // minute still shows 1 minute rather than 0.
        if (span.TotalDays >= 1)
            return string.Format(LangManager.Get("ItemRentalDays"), (int)Math.Ceiling(span.TotalDays));
        if (span.TotalHours >= 1)
            return string.Format(LangManager.Get("ItemRentalHours"), (int)Math.Ceiling(span.TotalHours));
        return string.Format(LangManager.Get("ItemRentalMinutes"), Math.Max(1, (int)Math.Ceiling(span.TotalMinutes)));
    }
    /// <summary>
    /// None and any slot not listed here map to an empty string.
    /// </summary>
    public static string GetSlotDisplayName(ClientEquipSlot slot) => slot switch
    {
        ClientEquipSlot.Head => LangManager.Get("EquipHead"),
        ClientEquipSlot.Shirt => LangManager.Get("EquipShirt"),
        ClientEquipSlot.Pants => LangManager.Get("EquipPants"),
        ClientEquipSlot.Gloves => LangManager.Get("EquipGloves"),
        ClientEquipSlot.Shoes => LangManager.Get("EquipShoes"),
        ClientEquipSlot.Weapon => LangManager.Get("EquipWeapon"),
        ClientEquipSlot.AmmunitionFocus => LangManager.Get("EquipAmmunitionFocus"),
        ClientEquipSlot.Necklace => LangManager.Get("EquipNecklace"),
        ClientEquipSlot.BraceletLeft => LangManager.Get("EquipBraceletLeft"),
        ClientEquipSlot.BraceletRight => LangManager.Get("EquipBraceletRight"),
        ClientEquipSlot.RingLeft => LangManager.Get("EquipRingLeft"),
        ClientEquipSlot.RingRight => LangManager.Get("EquipRingRight"),
        ClientEquipSlot.EarringLeft => LangManager.Get("EquipEarringLeft"),
        ClientEquipSlot.EarringRight => LangManager.Get("EquipEarringRight"),
        ClientEquipSlot.WeddingRing => LangManager.Get("EquipWeddingRing"),
        ClientEquipSlot.Revive => LangManager.Get("EquipRevive"),
        ClientEquipSlot.ProtectScroll => LangManager.Get("EquipProtectScroll"),
        ClientEquipSlot.Pet => LangManager.Get("EquipPet"),
        _ => string.Empty,
    };
    /// <summary>
    /// True only for these four use-effect names, with a case-sensitive match. Unknown ids are
    /// false.
    /// </summary>
    public static bool IsWarpItem(string itemId)
    {
        var effect = GetTemplate(itemId)?.UseEffect ?? string.Empty;
        return effect == "teleport" || effect == "emergency_return" || effect == "emergency_low" || effect == "emergency_high";
    }
    /// <summary>
    /// Null or empty ids return null without touching the dictionary.
    /// </summary>
    public static ClientItemTemplate? GetTemplate(string itemId) => string.IsNullOrEmpty(itemId) ? null : (Templates.TryGetValue(itemId, out var t) ? t : null);

    /// <summary>
    /// Builds one sentence comparing an unequipped piece of equipment with the item equipped in the
    /// same slot. Equipped items, non-equipment items and unknown ids return an empty string.
    /// </summary>
    public static string GetSpokenComparison(ClientInventoryItem item, System.Collections.Generic.List<ClientInventoryItem> inventory)
    {
        var t = GetTemplate(item.ItemId);
        if (t == null || !t.IsEquipment || item.IsEquipped)
            return string.Empty;
        // The equipped item must occupy the same template slot but a different inventory slot
        // index. If several match, the first in list order is used.
        var equipped = inventory.FirstOrDefault(entry => entry.IsEquipped && entry.SlotIndex != item.SlotIndex && GetTemplate(entry.ItemId)?.Slot == t.Slot);
        var equippedTemplate = equipped == null ? null : GetTemplate(equipped.ItemId);
        // Attack and magic compare the float average of min and max, so 10–20 counts as 15. Speed
        // is the only stat treated as a percentage.
        var stats = new List<(string Key, float New, float Old, bool Percent)>
        {
            ("ClientPlayerAtk", (t.AtkMin + t.AtkMax) / 2f, equippedTemplate == null ? 0f : (equippedTemplate.AtkMin + equippedTemplate.AtkMax) / 2f, false),
            ("ClientPlayerMagic", (t.MatkMin + t.MatkMax) / 2f, equippedTemplate == null ? 0f : (equippedTemplate.MatkMin + equippedTemplate.MatkMax) / 2f, false),
            ("ClientTitlePhysDef", t.DefBonus, equippedTemplate?.DefBonus ?? 0, false),
            ("ClientTitleMagicDef", t.MdefBonus, equippedTemplate?.MdefBonus ?? 0, false),
            ("ClientCharAccuracy", t.AccBonus, equippedTemplate?.AccBonus ?? 0, false),
            ("ClientCharEvade", t.EvaBonus, equippedTemplate?.EvaBonus ?? 0, false),
            ("StatSpeed", t.SpeedBonus, equippedTemplate?.SpeedBonus ?? 0, true),
            ("ItemMaxHp", t.MaxHpBonus, equippedTemplate?.MaxHpBonus ?? 0, false),
            ("ItemMaxMp", t.MaxMpBonus, equippedTemplate?.MaxMpBonus ?? 0, false),
        };
        var changes = new List<string>();
        foreach (var stat in stats)
        {
            // A stat is skipped when neither item has a positive value for it.
            if (stat.New <= 0 && stat.Old <= 0) continue;
            var label = LangManager.Get(stat.Key);
            var value = FormatComparisonValue(stat.New, stat.Percent);
            // When min and max differ, the range text replaces the single average value, but the
            // change is still computed from the averages. For example, new 10–20 against old 12
            // says it raises attack by 3.
            if (stat.Key == "ClientPlayerAtk" && t.AtkMin != t.AtkMax) value = string.Format(LangManager.Get("StatRange"), t.AtkMin, t.AtkMax);
            else if (stat.Key == "ClientPlayerMagic" && t.MatkMin != t.MatkMax) value = string.Format(LangManager.Get("StatRange"), t.MatkMin, t.MatkMax);
            if (equippedTemplate == null) changes.Add(string.Format(LangManager.Get("StatComparisonAdds"), label, value));
            else
            {
                // Differences within 0.0001 count as equal, which absorbs float rounding in the
                // averages.
                var delta = stat.New - stat.Old;
                if (delta > 0.0001f) changes.Add(string.Format(LangManager.Get("StatComparisonRaises"), label, value, FormatComparisonValue(delta, stat.Percent)));
                else if (delta < -0.0001f) changes.Add(string.Format(LangManager.Get("StatComparisonLowers"), label, value, FormatComparisonValue(-delta, stat.Percent)));
                else changes.Add(string.Format(LangManager.Get("StatComparisonEqual"), label, value));
            }
        }
        return string.Join(", ", changes);
    }

    /// <summary>
    /// Non-percent values are truncated toward zero, so 14.5 prints "14". Percent values keep up to
    /// two decimals.
    /// </summary>
    private static string FormatComparisonValue(float value, bool percent) => percent ? value.ToString("0.##") : ((int)value).ToString("0");

    /// <summary>
    /// Gives a text line of stat values. An equipped item lists its own positive bonuses, and an
    /// unequipped one lists each stat with its change against the item equipped in the same slot.
    /// </summary>
    public static string GetStatComparison(ClientInventoryItem item, System.Collections.Generic.List<ClientInventoryItem> inventory)
    {
        var t = GetTemplate(item.ItemId);
        if (t == null || !t.IsEquipment)
            return string.Empty;
        if (item.IsEquipped)
        {
            var lines = new System.Collections.Generic.List<string>();
            if (t.DefBonus > 0)
                lines.Add($"{LangManager.Get("ClientTitlePhysDef")}: {t.DefBonus}");
            if (t.AtkBonus > 0)
                lines.Add($"{LangManager.Get("ClientPlayerAtk")}: {t.AtkBonus}");
            if (t.MatkBonus > 0)
                lines.Add($"{LangManager.Get("ClientPlayerMagic")}: {t.MatkBonus}");
            if (t.MdefBonus > 0)
                lines.Add($"{LangManager.Get("ClientTitleMagicDef")}: {t.MdefBonus}");
            if (t.AccBonus > 0)
                lines.Add($"{LangManager.Get("ClientCharAccuracy")}: {t.AccBonus}");
            if (t.EvaBonus > 0)
                lines.Add($"{LangManager.Get("ClientCharEvade")}: {t.EvaBonus}");
            if (t.SpeedBonus > 0)
                lines.Add($"{LangManager.Get("StatSpeed")}: {t.SpeedBonus:0.##}");
            if (t.MaxHpBonus > 0)
                lines.Add($"{LangManager.Get("ItemMaxHp")}: {t.MaxHpBonus}");
            return LangManager.Get("EquippedItemStats") + ": " + string.Join(", ", lines);
        }
        // The same-slot match rule as in GetSpokenComparison is used, so both texts compare
        // against the same item.
        var equipped = inventory.FirstOrDefault(entry => entry.IsEquipped && entry.SlotIndex != item.SlotIndex && GetTemplate(entry.ItemId)?.Slot == t.Slot);
        var equippedTemplate = equipped == null ? null : GetTemplate(equipped.ItemId);
        var rows = new System.Collections.Generic.List<string>();
        if (t.DefBonus > 0 || (equippedTemplate != null && equippedTemplate.DefBonus > 0))
        {
            var oldValue = equippedTemplate != null ? equippedTemplate.DefBonus : 0;
            var delta = t.DefBonus - oldValue;
            // A positive change gets an explicit "+". A negative one already carries its minus
            // sign. "(—)" marks an unchanged value only when something is equipped. For example,
            // defence 30 against an equipped 25 reads "30 (+5)".
            var deltaText = delta > 0 ? $" (+{delta})" : delta < 0 ? $" ({delta})" : (equippedTemplate != null ? " (—)" : string.Empty);
            rows.Add($"{LangManager.Get("ClientTitlePhysDef")}: {t.DefBonus}{deltaText}");
        }
        if (t.AtkBonus > 0 || (equippedTemplate != null && equippedTemplate.AtkBonus > 0))
        {
            var oldValue = equippedTemplate != null ? equippedTemplate.AtkBonus : 0;
            var delta = t.AtkBonus - oldValue;
            var deltaText = delta > 0 ? $" (+{delta})" : delta < 0 ? $" ({delta})" : (equippedTemplate != null ? " (—)" : string.Empty);
            rows.Add($"{LangManager.Get("ClientPlayerAtk")}: {t.AtkBonus}{deltaText}");
        }
        if (t.MatkBonus > 0 || (equippedTemplate != null && equippedTemplate.MatkBonus > 0))
        {
            var oldValue = equippedTemplate != null ? equippedTemplate.MatkBonus : 0;
            var delta = t.MatkBonus - oldValue;
            var deltaText = delta > 0 ? $" (+{delta})" : delta < 0 ? $" ({delta})" : (equippedTemplate != null ? " (—)" : string.Empty);
            rows.Add($"{LangManager.Get("ClientPlayerMagic")}: {t.MatkBonus}{deltaText}");
        }
        if (t.MdefBonus > 0 || (equippedTemplate != null && equippedTemplate.MdefBonus > 0))
        {
            var oldValue = equippedTemplate != null ? equippedTemplate.MdefBonus : 0;
            var delta = t.MdefBonus - oldValue;
            var deltaText = delta > 0 ? $" (+{delta})" : delta < 0 ? $" ({delta})" : (equippedTemplate != null ? " (—)" : string.Empty);
            rows.Add($"{LangManager.Get("ClientTitleMagicDef")}: {t.MdefBonus}{deltaText}");
        }
        if (t.AccBonus > 0 || (equippedTemplate != null && equippedTemplate.AccBonus > 0))
        {
            var oldValue = equippedTemplate != null ? equippedTemplate.AccBonus : 0;
            var delta = t.AccBonus - oldValue;
            var deltaText = delta > 0 ? $" (+{delta})" : delta < 0 ? $" ({delta})" : (equippedTemplate != null ? " (—)" : string.Empty);
            rows.Add($"{LangManager.Get("ClientCharAccuracy")}: {t.AccBonus}{deltaText}");
        }
        if (t.EvaBonus > 0 || (equippedTemplate != null && equippedTemplate.EvaBonus > 0))
        {
            var oldValue = equippedTemplate != null ? equippedTemplate.EvaBonus : 0;
            var delta = t.EvaBonus - oldValue;
            var deltaText = delta > 0 ? $" (+{delta})" : delta < 0 ? $" ({delta})" : (equippedTemplate != null ? " (—)" : string.Empty);
            rows.Add($"{LangManager.Get("ClientCharEvade")}: {t.EvaBonus}{deltaText}");
        }
        if (t.SpeedBonus > 0 || (equippedTemplate != null && equippedTemplate.SpeedBonus > 0))
        {
            var oldValue = equippedTemplate != null ? equippedTemplate.SpeedBonus : 0f;
            var delta = t.SpeedBonus - oldValue;
            // Speed is a float, so the value and the change are formatted with at most two
            // decimals.
            var deltaText = delta > 0 ? $" (+{delta:0.##})" : delta < 0 ? $" ({delta:0.##})" : (equippedTemplate != null ? " (—)" : string.Empty);
            rows.Add($"{LangManager.Get("StatSpeed")}: {t.SpeedBonus:0.##}{deltaText}");
        }
        if (t.MaxHpBonus > 0 || (equippedTemplate != null && equippedTemplate.MaxHpBonus > 0))
        {
            var oldValue = equippedTemplate != null ? equippedTemplate.MaxHpBonus : 0;
            var delta = t.MaxHpBonus - oldValue;
            var deltaText = delta > 0 ? $" (+{delta})" : delta < 0 ? $" ({delta})" : (equippedTemplate != null ? " (—)" : string.Empty);
            rows.Add($"{LangManager.Get("ItemMaxHp")}: {t.MaxHpBonus}{deltaText}");
        }
        return string.Join(", ", rows);
    }
}
