namespace Client;

/// <summary>
/// Host view of the minimap that shows one label handed to it by the page (the fixed coordinate
/// label or the module menu label).
/// </summary>
public class MiniMapLabelHost : ContentView
{
    public void SetSuperStaticMiniCoordLabel(Label label) => Content = label;

    public void SetModuleMenuLabel(Label label) => Content = label;
}
