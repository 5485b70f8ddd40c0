namespace Client;

/// <summary>Card of one character slot on the selection screen: shows the bound character name.</summary>
public class CharacterCardView : ContentView
{
    public CharacterCardView()
    {
        var name = new Label { TextColor = Colors.White, FontSize = 18 };
        name.SetBinding(Label.TextProperty, new Binding("."));
        Content = name;
    }
}
