using System.Reflection;
using System.Runtime.CompilerServices;

namespace Client.Tests;

public class DispatchTests
{
    [Fact]
    public void TheDispatcherHandsEachMessageToTheHandlerOfItsOp()
    {
        // The page's dispatcher as NetworkManager's subscriber calls it; these handlers need none
        // of what the page's constructor builds (window, UI, connection).
        var page = (MainPage)RuntimeHelpers.GetUninitializedObject(typeof(MainPage));
        var dispatch = typeof(MainPage).GetMethod("DispatchPacket", BindingFlags.Instance | BindingFlags.NonPublic, [typeof(string)])!;
        try
        {
            dispatch.Invoke(page, ["O.mk|2.5"]);                 // MainPage.GamePackets movement: speed
            Assert.Equal(2.5, PlayerController.SpeedMultiplier);
            dispatch.Invoke(page, ["SKILL_CATALOG|fire,MAGICAL,active,3,0,5,,Fireball"]); // SkillsAndHotkeys, last chains
            Assert.Equal("Fireball", Assert.Single(MainPage.SkillCatalog).Name);
        }
        finally
        {
            PlayerController.SpeedMultiplier = 1.0;
            MainPage.SkillCatalog.Clear();
        }
    }
}
