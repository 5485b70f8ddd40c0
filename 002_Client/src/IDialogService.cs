namespace Client;

/// <summary>Shows a titled message to the player.</summary>
public interface IDialogService
{
    Task ShowAccountActionDialogAsync(string title, string message);
}

/// <summary>Speaks the message and shows it as an alert on the main page.</summary>
public class PageDialogService : IDialogService
{
    public Task ShowAccountActionDialogAsync(string title, string message)
    {
        ScreenReader.Announce(title + ": " + message);
        return MainPage.Instance?.DisplayAlertAsync(title, message, "OK") ?? Task.CompletedTask;
    }
}
