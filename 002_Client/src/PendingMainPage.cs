using Windows.System;

namespace Client;

// Temporary: the MainPage partials are not in the build yet (see Client.csproj), so this file
// declares the MainPage members that the other files call, with empty bodies. Delete it when the
// MainPage partials join the build; they hold these members (Instance, ConnectionLost and
// FocusCatcher excepted, which are missing everywhere and must be declared there).
public partial class MainPage : ContentPage
{
    public static MainPage? Instance { get; private set; }
    public static bool ConnectionLost { get; set; }
    public void FocusCatcher() { }
    public bool IsTextInputActive() => false;
    public bool ProcessNonEntryKey(VirtualKey key, bool isRepeat, bool isShift, bool isCtrl, bool isAlt) => false;
    public void AnnounceZoneLocked(int lockId) { }
    public static void UpdateSonarBeaconDistance() { }
    public static void RefreshGroundItemSounds() { }
    public void ConfirmKeyRebind(string action, int combinedKey) { }
    public void CancelKeyRebind() { }
    public void OpenEscapeMenu() { }
    public void OnManualControlDuringAutoWalk() { }
}
