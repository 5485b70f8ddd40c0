/*
 * Plain data holders for client inventory items, trade offers, skills and skill details.
 * ClientInventoryItem.ParseExtra splits a string on '/' into key=value segments and writes each
 * recognized key into Enhance, into Ward, or into ElemType and ElemGrade.
 */
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace Client;

public class ClientInventoryItem
{
    public int SlotIndex { get; set; }
    public string ItemId { get; set; } = c.fx.bpn();
    public int Quantity { get; set; }
    public bool IsEquipped { get; set; }
    public long ExpireAt { get; set; }
    public int BonusSet { get; set; }
    public bool Bound { get; set; }
    public int Enhance { get; set; }
    public int[] Ward { get; set; } = new int[4];
    public int ElemGrade { get; set; }
    public string ElemType { get; set; } = c.fx.bpn();
    /// <summary>
    /// Unknown keys are skipped, as are segments without exactly one '='. Fields that the string
    /// omits keep their earlier values.
    /// </summary>
    public void ParseExtra(string extra)
    {
        // A null argument falls back to c.fx.bpn(), and empty segments from doubled or trailing
        // slashes are dropped.
        var segs = (extra ?? c.fx.bpn()).Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var seg in segs)
        {
            var kv = seg.Split('=');
            if (kv.Length != 2) continue;
            if (kv[0] == c.fx.eti())
            {
                // TryParse yields 0 on failure, so a non-numeric value resets Enhance to 0.
                int.TryParse(kv[1], out var v); Enhance = v;
            }
            else if (kv[0] == c.fx.etj())
            {
                // A value of "5.7" sets Ward[0]=5 and Ward[1]=7, leaving Ward[2] and Ward[3]
                // unchanged; parts past the fourth are ignored.
                var parts = kv[1].Split('.'); for (int i = 0; i < 4 && i < parts.Length; i++) { int.TryParse(parts[i], out var v); Ward[i] = v; }
            }
            else if (kv[0] == c.fx.etk())
            {
                // parts[0] always exists because Split returns at least one element; ElemGrade
                // changes only when a second part follows.
                var parts = kv[1].Split('.'); ElemType = parts[0];
                if (parts.Length > 1) { int.TryParse(parts[1], out var g); ElemGrade = g; }
            }
        }
    }
}

public class ClientTradeItemOffer
{
    public int SlotIndex { get; set; }
    public string ItemId { get; set; } = c.fx.bpn();
    public int Quantity { get; set; }
    public int BonusSet { get; set; }
    public long ExpireAt { get; set; }
    public string Extra { get; set; } = c.fx.bpn();
}

public class ClientSkill
{
    public string Id = c.fx.bpn();
    public string Type = c.fx.bpn();
    public string Name = c.fx.bpn();
    public string Cooldown = c.fx.bpn();
    public string Range = c.fx.bpn();
    public string Cast = c.fx.bpn();
    public int Level;
    public int MaxLevel;
    public int Mp;
    public int Sp;
    public int CooldownLeftMs;
    public bool FaceTarget;
    public bool NeedsEnemy;
    public long CooldownUntilTick;
}

public class ClientSkillInfo
{
    public string Id = c.fx.bpn();
    public string Line = c.fx.bpn();
    public string Type = c.fx.bpn();
    public string Name = c.fx.bpn();
    public int ReqLevel;
    public int ReqStat;
    public List<(string Id, int Level)> Prereq = new();
    public int MaxLevel;
}
