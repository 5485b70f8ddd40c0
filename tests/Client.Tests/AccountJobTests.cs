using System.Reflection;

namespace Client.Tests;

/// <summary>
/// The title menu, account and character jobs through the client as the host starts it (HostRun): the title menu, login with
/// remembered accounts, register and password reset by code, character select and creation. The
/// server stand-in answers only the exact packet its rule names, so a spoken reply proves the packet.
/// </summary>
public sealed class AccountJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test owns its own HostRun, ended by
    /// Dispose below.
    /// </summary>
    private readonly HostRun run = new();

    public void Dispose() => run.Dispose();

    /// <summary>
    /// Drops every "Connected to the server" line, wherever the connection is announced, so
    /// assertions list only the job's own lines; the first test removes only one such line itself.
    /// </summary>
    private List<string> Said(params string[] script) =>
        run.Run(script).Said.Where(s => s != "Connected to the server").ToList();

    [Fact]
    public void TitleMenuRowsLanguageOptionsAndExit()
    {
        run.Serve();
        // Trace: three Downs reach Language, Enter lists English, Down moves to ไทย and Enter
        // picks it; from then rows are spoken in Thai, so the Thai language row, options row,
        // options menu and exit lines follow.
        var (said, took) = run.Run([.. HostRun.Connected, "Down", "Down", "Down", "Enter", "Down", "Enter", "wait 300",
            "Down", "Enter", "wait 300", "Escape", "wait 300", "Down", "Enter", "wait 20000"]);

        // List.Remove drops only the first match, unlike Said, which drops them all.
        said.Remove("Connected to the server");
        Assert.Equal(["Main menu, Log in", "Create account", "Forgot password", "Language", "English", "ไทย", "ภาษา", "ตัวเลือก"], said.Take(8));
        Assert.StartsWith(c.fx.cwr(), said[8]);                                  // the options menu
        Assert.Equal(["ออก", "กำลังออก"], said.TakeLast(2));                     // exit, in the chosen language
        // Reached marks the title menu; a working exit ends the run within seconds, while a missed
        // exit leaves the closing wait 20000 running, pushing the difference past 15 seconds.
        Assert.True(took - run.Reached < TimeSpan.FromSeconds(15), $"ran {took - run.Reached} after the title menu: exit did not quit");
    }

    [Fact]
    public void LoginChecksRefusalRememberMeAndSavedAccountsCycled()
    {
        // The third rule names no password, so the login sent with wrongpw still gets the refusal
        // reply.
        run.Serve("login|ann@example.com|secret1 => fx.dpx|Lv5 Warrior HP120 Ann",
                  "login|bob@example.com|hunter22 => fx.dpx|Lv1 Archer HP30 Cid",
                  "login|nobody@example.com| => fx.dqk");
        // Focus runs email, password, remember me, then the button: three Tabs from email reach
        // the button, and Space after two Tabs ticks remember me. Each failed check speaks one
        // line, first the empty email, then the missing password.
        var said = Said([.. HostRun.Connected, "Enter", "wait 300", "Tab", "Tab", "Tab", "Enter", // nothing typed
            "Shift+Tab", "Shift+Tab", "Shift+Tab", "type nobody@example.com", "Tab", "Tab", "Tab", "Enter",
            "Shift+Tab", "Shift+Tab", "type wrongpw", "Tab", "Tab", "Enter", "until " + c.fx.dql(), "wait 300", // refused
            "Shift+Tab", "Shift+Tab", "Shift+Tab", "hold Back 1200", "type ann@example.com", "Tab",
            "hold Back 1000", "type secret1", "Tab", "Space", "Tab", "Enter", "until Enter to play", "wait 300", // remember me
            "Up", "Enter", "until Logged out", "until * handshake reply sent", "wait 300", // log out; the client reconnects
            "hold Back 1200", "type bob@example.com", "Tab", "hold Back 1000", "type hunter22", "Tab", "Tab", "Enter", "until Enter to play"]);
        Assert.Equal(["Main menu, Log in", "Enter your email", "Enter your password", c.fx.dql(),
            c.fx.dpy(), "Lv5 Warrior HP120 Ann. Enter to play, Right to delete", "Log out", "Logged out",
            c.fx.dpy(), "Lv1 Archer HP30 Cid. Enter to play, Right to delete"], said);

        // The next start fills in the last account; Up and Down cycle the saved ones (wrapping),
        // and the login sends the cycled account's saved password.
        said = Said([.. HostRun.Connected, "Enter", "wait 300", "Tab", "Tab", "Down", "Down", "Down", "Tab", "Enter", "until Enter to play"]);
        // With two saved accounts, three Downs from the filled-in bob must wrap: the spoken list
        // is ann, bob, ann, and Enter then logs in as ann with her saved secret1, giving Ann's
        // list; Skip(1) passes over the main menu line.
        string account = c.fx.dpw() + c.fx.bqo();
        Assert.Equal([account + "ann@example.com", account + "bob@example.com", account + "ann@example.com",
            c.fx.dpy(), "Lv5 Warrior HP120 Ann. Enter to play, Right to delete"], said.Skip(1));
    }

    [Fact]
    public void LoginWithoutAConnectionIsRefusedWithItsMessage()
    {
        // No Serve call and HostRun.Started rather than Connected, so the login has no connection
        // to go through.
        var said = Said([.. HostRun.Started, "Enter", "wait 300", "type ann@example.com", "Tab", "type secret1", "Tab", "Tab", "Enter", "wait 300"]);
        Assert.Equal(["Main menu, Log in", "Connect to the server first"], said);
    }

    [Fact]
    public void RegisterWithCodeAndResendCooldownThenResetByCodeAndNewPassword()
    {
        run.Serve("register|carol@example.com|en => fx.dqe|2",
                  "otp_register|carol@example.com|abcdef1|482913 => fx.dqi",
                  "reset|dave@example.com|en => fx.dqe|1",
                  "otp_reset|dave@example.com|775533 => fx.dqi",
                  "new_password|dave@example.com|newpass1|775533 => fx.dqm");
        // Register checks run in order: email format, password length (abc is under 6), matching
        // passwords; only then is the register packet sent. On the code step, Tab Tab Enter asks
        // for a resend inside the cooldown, and an empty code is refused before 482913 is sent.
        var said = Said([.. HostRun.Connected, "Down", "Enter", "wait 300",
            "type carol-example.com", "Tab", "type abc", "Tab", "type abc", "Tab", "Enter",
            "Shift+Tab", "Shift+Tab", "Shift+Tab", "hold Back 1500", "type carol@example.com", "Tab", "Tab", "Tab", "Enter",
            "Shift+Tab", "Shift+Tab", "hold Back 600", "type abcdef1", "Tab", "hold Back 600", "type abcdef2", "Tab", "Enter",
            "Shift+Tab", "hold Back 1000", "type abcdef1", "Tab", "Enter", "until " + c.fx.dqh(), "wait 300", // the code is sent
            "Tab", "Tab", "Enter", "Shift+Tab", "Shift+Tab", "Tab", "Enter",                  // resend, empty code
            "Shift+Tab", "type 482913", "Tab", "Enter", "until " + c.fx.dqj(), "wait 300", "Escape", "wait 300",
            "Down", "Down", "Enter", "wait 300", "type dave.example.com", "Tab", "Enter",
            "Shift+Tab", "hold Back 1500", "type dave@example.com", "Tab", "Enter", "until " + c.fx.dqh(), "wait 300",
            "type 775533", "Tab", "Enter", "until " + c.fx.dqj(), "wait 300",                  // the new-password step
            "type abc", "Tab", "type abc", "Tab", "Enter",
            "Shift+Tab", "Shift+Tab", "hold Back 600", "type newpass1", "Tab", "hold Back 600", "type newpass2", "Tab", "Enter",
            "Shift+Tab", "hold Back 1000", "type newpass1", "Tab", "Enter", "until " + c.fx.dqn()]);
        // The reset path repeats the email check and, after the code, the same length and match
        // checks on the new password before new_password goes out with the code.
        Assert.Equal(["Main menu, Log in", "Create account", "That is not an email address",
            "The password needs at least 6 characters", "The passwords do not match", c.fx.dqh(),
            "You can ask for a new code in 2 minutes", "Enter the code", "Checking the code", c.fx.dqj(),
            "Main menu, Log in", "Create account", "Forgot password", "That is not an email address", c.fx.dqh(),
            "Checking the code", c.fx.dqj(), "The password needs at least 6 characters", "The passwords do not match",
            c.fx.dqn()], said);
    }

    [Fact]
    public void CharacterSelectMovesDeletesLogsOutAndEntersTheWorld()
    {
        // Character packets join fields with '#' where account packets use '|'; the delete rule's
        // reply carries the list left once Bob is gone.
        run.Serve("login|ann@example.com|secret1 => fx.dpx|Lv5 Warrior HP120 Ann,Lv2 Mage HP40 Bob",
                  "DeleteChar#en#Bob => fx.dqb|Lv5 Warrior HP120 Ann",
                  "BeginGame#Ann => O.mk|2");
        // Right on Bob asks to delete, Left keeps him and speaks his row without the hint, Right
        // asks again and Enter confirms; Up from the single remaining row then reaches Log out.
        var said = Said([.. HostRun.Connected, "Enter", "wait 300", "type ann@example.com", "Tab", "type secret1", "Tab", "Tab", "Enter",
            "until Enter to play", "wait 300", "Down", "Right", "Left", "Right", "Enter", "until " + c.fx.dqc(), "wait 300",
            "Up", "Enter", "until Logged out", "until * handshake reply sent", "wait 300", "Tab", "Tab", "Tab", "Enter", "until Enter to play",
            "wait 300", "Enter", "until Press F1 for help", "wait 500"]);
        const string hint = ". Enter to play, Right to delete";
        // Only the first 14 lines are compared, up to the help hint.
        Assert.Equal(["Main menu, Log in", c.fx.dpy(), "Lv5 Warrior HP120 Ann" + hint, "Lv2 Mage HP40 Bob" + hint,
            "Delete Bob? Press Enter to confirm, Left to keep", "Lv2 Mage HP40 Bob", "Delete Bob? Press Enter to confirm, Left to keep",
            c.fx.dqc() + ": Lv5 Warrior HP120 Ann" + hint,                               // deleted: the list again
            "Log out", "Logged out", c.fx.dpy(), "Lv5 Warrior HP120 Ann" + hint,          // logged out, in again
            "Entering the world as: Ann", "Press F1 for help"], said.Take(14));
    }

    [Fact]
    public void CreationStartsOnAnEmptyListChecksTheNameAndCancelReturns()
    {
        // An empty list after the bar in the login reply opens creation at once, which the script
        // waits for with until OK, Male. The NewChar rule holds the script's choices: Female,
        // Short, and None for no style.
        run.Serve("login|eve@example.com|secret1 => fx.dpx|",
                  "NewChar#eve@example.com#Erin1#Female#Short#None => fx.dpz|Lv1 Novice HP20 Erin1");
        // The name step tries ab (too short), then gm12 (refused by the letters, digits and
        // reserved-word check), then Erin1, which is sent.
        var said = Said([.. HostRun.Connected, "Enter", "wait 300", "type eve@example.com", "Tab", "type secret1", "Tab", "Tab", "Enter",   // remember-me off
            "until OK, Male", "wait 300", "Up", "Enter", "wait 500",                                           // cancel: the empty list
            "Enter", "wait 300", "Down", "Enter", "wait 300", "Down", "Enter", "wait 300",   // female, hair
            "Up", "Up", "Enter", "wait 300", "Down", "Enter", "wait 500",                     // no style, short
            "type ab", "Enter", "wait 300", "hold Back 600", "type gm12", "Enter", "wait 300",
            "hold Back 800", "type Erin1", "Enter", "until Enter to play"]);
        Assert.Equal(["Main menu, Log in", c.fx.dpy(), "OK, Male, A male character", "Cancel, Go back",
            "Create a new character", "OK, Male, A male character", "Female, A female character",
            "Appearance, Skin, Skin colour", "Hair, Hair type and style", "Hair type, Long, Long hair",
            "Back, Go back", "No style, Hair without a style, then choose the type", "Hair type, Long, Long hair",
            "Short, Short hair", "Type a name of 4 to 16 letters or digits, then press Enter",
            "The name needs 4 to 16 characters: Type a name of 4 to 16 letters or digits, then press Enter",
            "The name may hold only letters and digits and no reserved word: Type a name of 4 to 16 letters or digits, then press Enter",
            "Creating the character", c.fx.dqa() + ": Lv1 Novice HP20 Erin1. Enter to play, Right to delete"], said);
    }

    /// <summary>
    /// Cooldowns round up: 61 s gives 2 minutes, 59.5 s rounds to 60 and stays in seconds, and 0.2
    /// s gives 1 second.
    /// </summary>
    [Theory]
    [InlineData(61, "You can ask for a new code in 2 minutes")]
    [InlineData(59.5, "You can ask for a new code in 60 seconds")]
    [InlineData(0.2, "You can ask for a new code in 1 seconds")]
    public void ResendCooldownIsSpokenRoundedUp(double seconds, string expected)
    {
        // GetCooldownMessage is private and static, so it is found by reflection and invoked with
        // a null target; the message depends on the current language, so English is set first.
        var message = typeof(MainPage).GetMethod("GetCooldownMessage", BindingFlags.NonPublic | BindingFlags.Static)!;
        LangManager.CurrentLang = "en";
        Assert.Equal(expected, message.Invoke(null, [TimeSpan.FromSeconds(seconds)]));
    }
}
