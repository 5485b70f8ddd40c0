namespace Client.Tests;

public class LangManagerTests
{
    [Fact]
    public void TextsFollowTheCurrentLanguageAndMissingOnesGiveTheKey()
    {
        try
        {
            Assert.Equal("Back", LangManager.Get("menu_back"));
            Assert.Equal("{0}, {1}, level {2}", LangManager.Get("char_select_entry"));

            LangManager.LoadLanguage("th").Wait();
            Assert.Equal("th", LangManager.CurrentLang);
            Assert.Equal("กลับ", LangManager.Get("menu_back"));

            Assert.False(LangManager.Has("no_such_key"));
            Assert.Equal("no_such_key", LangManager.Get("no_such_key"));
            Assert.False(LangManager.Has("EquipWeddingRing")); // in English only: no fallback across languages
            Assert.Equal("EquipWeddingRing", LangManager.Get("EquipWeddingRing"));

            LangManager.CurrentLang = "xx";
            Assert.Equal("menu_back", LangManager.Get("menu_back"));
        }
        finally
        {
            LangManager.CurrentLang = "en";
        }
    }

    [Fact]
    public void CharacterEntriesUseTheLanguageTemplateOrStayAsSent()
    {
        Assert.Equal("1200/1500 HP Ann, Knight, level 12", CharacterEntryText.Describe("Lv12 | Knight | HP 1200/1500 HP Ann"));
        Assert.Equal("not an entry", CharacterEntryText.Describe("not an entry"));
    }
}
