/*
 * Private enums for MainPage's game menus: the phases a menu can be in, the commands it can take,
 * and the layers it can sit on.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace Client;

public partial class MainPage
{
    private enum MenuPhase
    {
        Closed,
        Opening,
        Open,
        Selecting,
        Confirming,
        Closing
    }

    private enum MenuCommand
    {
        None,
        Open,
        Close,
        Select,
        Confirm,
        Cancel,
        Back,
        Refresh
    }

    private enum MenuLayer
    {
        Base,
        Overlay,
        Popup
    }
}
