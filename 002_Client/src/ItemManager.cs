namespace Client;

/// <summary>Trade rules of an item, read from its template.</summary>
public static class ItemManager
{
    /// <summary>A bound item cannot leave its owner.</summary>
    public static bool CanBeDroped(string itemId) => !(ClientItemManager.GetTemplate(itemId)?.Bound ?? false);

    /// <summary>An item made for some classes only.</summary>
    public static bool IsSpecialized(string itemId) => ClientItemManager.GetTemplate(itemId)?.Classes.Count > 0;
}
