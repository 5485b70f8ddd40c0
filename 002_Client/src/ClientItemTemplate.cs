/*
 * Describes one item type on the client as a plain bag of properties: identity and text keys,
 * whether and where it equips, which classes and level may use it, combat bonuses, restore
 * amounts, stacking, binding and rental terms. It only holds data; none of its members computes or
 * checks anything.
 */
using System.Collections.Generic;

namespace Client;

public class ClientItemTemplate
{
    public string ItemId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string NameKey { get; set; } = "";
    public string DescKey { get; set; } = "";
    public bool IsEquipment { get; set; }
    public ClientEquipSlot Slot { get; set; }
    /// <summary>
    /// Classes starts as an empty list, so it can be enumerated without a null check unless a
    /// caller assigns null.
    /// </summary>
    public List<string> Classes { get; set; } = new();
    public int ReqLevel { get; set; } = 1;
    public string ReqLine { get; set; } = "";
    public int ReqStat { get; set; }
    public int AtkMin { get; set; }
    public int AtkMax { get; set; }
    public int MatkMin { get; set; }
    public int MatkMax { get; set; }
    public int AtkBonus { get; set; }
    public int MatkBonus { get; set; }
    public int DefBonus { get; set; }
    public int MdefBonus { get; set; }
    public int AccBonus { get; set; }
    public int EvaBonus { get; set; }
    public float SpeedBonus { get; set; }
    public int MaxHpBonus { get; set; }
    public int MaxMpBonus { get; set; }
    public int RestoreHp { get; set; }
    public int RestoreMp { get; set; }
    public int RestoreSp { get; set; }
    /// <summary>
    /// MaxStack and ReqLevel default to 1 and ExpMultiplier to 1f, so a template left unset keeps
    /// these at 1 rather than 0.
    /// </summary>
    public int MaxStack { get; set; } = 1;
    public bool Bound { get; set; }
    public int RentalDays { get; set; }
    public float ExpMultiplier { get; set; } = 1f;
    public string UseEffect { get; set; } = "";
    public float CritPct { get; set; }
    public float ArmorPenPct { get; set; }
    public float CritDefPct { get; set; }
    public int AllStatsBonus { get; set; }
    public float ResElementPct { get; set; }
    public float ResStatusPct { get; set; }
    public float HpRegenPct { get; set; }
    public float MpRegenPct { get; set; }
    public float SpRegenPct { get; set; }
}
