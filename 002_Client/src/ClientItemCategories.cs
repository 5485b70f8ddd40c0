namespace Client;

/// <summary>Item template categories (compared ignoring case, like "Token" in ClientItemManager).</summary>
public static class ClientItemCategories
{
    public const string Consumable = "Consumable";
}
