namespace Client;

/// <summary>Gives a control the name and hint a screen reader speaks for it.</summary>
public static class AccessibilityHelper
{
    public static void SetAccessibleText(VisualElement element, string name, string hint)
    {
        if (element == null) return;
        SemanticProperties.SetDescription(element, name);
        SemanticProperties.SetHint(element, hint);
    }
}
