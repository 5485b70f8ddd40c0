namespace Client.Tests;

public class ItemCatalogueTests
{
    // One catalogue row: the given columns, the rest "0", at least 28 columns.
    private static string Row(int columns, params (int Index, string Value)[] set)
    {
        var p = Enumerable.Repeat("0", columns).ToArray();
        foreach (var (i, v) in set) p[i] = v;
        return string.Join(",", p);
    }

    [Fact]
    public void PayloadRowsBecomeItemTemplates()
    {
        string sword = Row(28, (0, "sword1"), (1, "Iron Sword"), (2, "Weapon"), (3, "weapon"), (4, "Knight/Mage"),
            (5, "0"), (6, " physical "), (7, "15"), (8, "3"), (9, "8"), (21, "0"), (24, "1"), (25, "7"), (26, "1.5"), (27, " none "));
        string potion = Row(37, (0, "pot"), (1, "Potion"), (2, "Consumable"), (3, "bogus"), (18, "50"), (21, "20"),
            (26, "-2"), (27, "teleport"), (28, "2.5"), (31, "4"), (36, "0.75"));

        ClientItemManager.LoadFromPayload("v-parse", sword + ";" + potion + ";short,row;");

        Assert.Equal(2, ClientItemManager.Templates.Count);
        var s = ClientItemManager.GetTemplate("sword1")!;
        Assert.Equal(("Iron Sword", "Weapon", ClientEquipSlot.Weapon, true), (s.Name, s.Category, s.Slot, s.IsEquipment));
        Assert.Equal(["Knight", "Mage"], s.Classes);
        Assert.Equal((1, "PHYSICAL", 15, 5), (s.ReqLevel, s.ReqLine, s.ReqStat, s.AtkBonus));
        Assert.Equal((1, true, 7, 1.5f, "none"), (s.MaxStack, s.Bound, s.RentalDays, s.ExpMultiplier, s.UseEffect));
        Assert.Equal(0f, s.CritPct);

        var p = ClientItemManager.GetTemplate("pot")!;
        Assert.Equal((ClientEquipSlot.None, false), (p.Slot, p.IsEquipment));
        Assert.Equal((50, 20, 1f), (p.RestoreHp, p.MaxStack, p.ExpMultiplier));
        Assert.Equal((2.5f, 4, 0.75f), (p.CritPct, p.AllStatsBonus, p.SpRegenPct));
        Assert.True(ClientItemManager.IsWarpItem("pot"));
        Assert.Equal("Iron Sword", ClientItemManager.GetItemName("sword1"));
    }

    [Fact]
    public void ACatalogueIsReplacedOnlyByAnotherVersion()
    {
        ClientItemManager.LoadFromPayload("v1", Row(28, (0, "a"), (1, "First"), (3, "18")));
        Assert.Equal(ClientEquipSlot.Pet, ClientItemManager.GetTemplate("a")!.Slot); // slot by number

        ClientItemManager.LoadFromPayload("v1", Row(28, (0, "b"), (1, "Second")));
        Assert.NotNull(ClientItemManager.GetTemplate("a"));
        Assert.Null(ClientItemManager.GetTemplate("b"));

        ClientItemManager.LoadFromPayload("v2", Row(28, (0, "b"), (1, "Second")));
        Assert.Null(ClientItemManager.GetTemplate("a"));
        Assert.Equal("v2", ClientItemManager.Version);
    }
}
