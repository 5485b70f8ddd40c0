using Microsoft.Maui.ApplicationModel;

namespace Client;

/// <summary>
/// The page's constructor: it builds the page, hands the network messages and the keys to their
/// handlers, and starts the movement timer, the audio and the connection.
/// </summary>
public partial class MainPage
{
    public MainPage()
    {
        // The language the options menu saved (SaveUserConfig).
        LangManager.CurrentLang = Microsoft.Maui.Storage.Preferences.Default.Get("language", LangManager.CurrentLang);
        InitializeComponent();
        Instance = this;

        // Each incoming message reaches the one dispatcher on the UI thread.
        NetworkManager.OnMessageReceived += m => MainThread.BeginInvokeOnMainThread(() => DispatchPacket(m));
        // Game-mode actions (InputManager's bindings) go to the page's action handler.
        InputManager.OnActionKeyPressed += HandleAction;
        InputManager.OnActionKeyPressed += (s, action) => HandleVolumeAction(action);
        // Keys arrive at the native window content: presses to the page router, releases to the
        // game-mode release handler. The content exists once the page has its platform handler.
        HandlerChanged += (s, e) =>
        {
            if ((Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window)?.Content is not { } content) return;
            content.KeyDown -= MainPage_KeyDown;
            content.KeyDown += MainPage_KeyDown;
            content.KeyUp -= MainPage_KeyUp;
            content.KeyUp += MainPage_KeyUp;
        };

        PlayerController.Initialize();
        AudioController.Initialize();
        NetworkManager.Initialize();
        NetworkManager.Connect();
    }
}
