// Stand-in for the Windows App SDK (WinUI 3) types the client names, absent off Windows: a
// window, an element tree with keyboard focus and key events, the controls the client tests for,
// and the automation and clipboard calls it makes. The host stand-in builds and drives these
// objects; nothing here draws anything.
using Windows.System;

namespace Microsoft.UI.Xaml
{
    public enum FocusState { Unfocused = 0, Pointer = 1, Keyboard = 2, Programmatic = 3 }

    public class DependencyObject
    {
        internal DependencyObject? Parent;
        internal readonly List<DependencyObject> Children = new();

        /// <summary>Adds a child element (the tree VisualTreeHelper walks).</summary>
        public void AddChild(DependencyObject child) { child.Parent = this; Children.Add(child); }

        /// <summary>Removes a child element (the host stand-in, when a layout loses a view).</summary>
        public void RemoveChild(DependencyObject child) { if (Children.Remove(child) && child.Parent == this) child.Parent = null; }
    }

    /// <summary>The focus scope of one window's content.</summary>
    public sealed class XamlRoot
    {
        internal object? FocusedElement;
    }

    public class UIElement : DependencyObject
    {
        internal XamlRoot? OwnRoot;
        public XamlRoot? XamlRoot
        {
            get { for (DependencyObject? n = this; n != null; n = n.Parent) if (n is UIElement u && u.OwnRoot != null) return u.OwnRoot; return null; }
        }
        public event Microsoft.UI.Xaml.Input.KeyEventHandler? KeyDown;
        public event Microsoft.UI.Xaml.Input.KeyEventHandler? KeyUp;

        /// <summary>Routes a key event from this element up to the root, as WinUI bubbles it.</summary>
        public void RaiseKey(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e, bool down)
        {
            e.OriginalSource ??= this;
            for (DependencyObject? n = this; n != null && !e.Handled; n = n.Parent)
                if (n is UIElement u) (down ? u.KeyDown : u.KeyUp)?.Invoke(u, e);
        }
    }

    public class FrameworkElement : UIElement { }

    public class Window
    {
        private UIElement? content;
        public UIElement? Content
        {
            get => content;
            set { content = value; if (value != null) value.OwnRoot ??= new XamlRoot(); }
        }
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public class Control : FrameworkElement
    {
        public bool IsTabStop { get; set; } = true;
        public FocusState FocusState { get; private set; }

        /// <summary>
        /// Focus here succeeds whenever the element is under a window's content and IsTabStop is
        /// true, with no check for being enabled or visible, unlike WinUI, where a disabled or
        /// hidden control refuses focus. It also raises no GotFocus or LostFocus events.
        /// </summary>
        public bool Focus(FocusState value)
        {
            var root = XamlRoot;
            if (root == null || !IsTabStop) return false;
            if (root.FocusedElement is Control old && old != this) old.FocusState = FocusState.Unfocused;
            root.FocusedElement = this;
            FocusState = value;
            return true;
        }
    }

    public class Button : Control { }
    public class CheckBox : Control { }
    public class ComboBox : Control { }
    public class PasswordBox : Control { public string Password { get; set; } = ""; }
    public class TextBox : Control
    {
        public string Text { get; set; } = "";
        public int SelectionStart { get; set; }
        public int SelectionLength { get; set; }
        public void SelectAll() { SelectionStart = 0; SelectionLength = Text.Length; }
    }
}

namespace Microsoft.UI.Xaml.Input
{
    public delegate void KeyEventHandler(object sender, KeyRoutedEventArgs e);

    public struct CorePhysicalKeyStatus
    {
        public uint ScanCode { get; set; }
        public bool IsExtendedKey { get; set; }
        public bool WasKeyDown { get; set; }
        public bool IsKeyReleased { get; set; }
    }

    public sealed class KeyRoutedEventArgs
    {
        public KeyRoutedEventArgs(VirtualKey key, CorePhysicalKeyStatus status) { Key = key; KeyStatus = status; }
        public VirtualKey Key { get; }
        public CorePhysicalKeyStatus KeyStatus { get; }
        public bool Handled { get; set; }
        public object? OriginalSource { get; set; }
    }

    public static class FocusManager
    {
        public static object? GetFocusedElement(XamlRoot root) => root.FocusedElement;
    }
}

namespace Microsoft.UI.Xaml.Media
{
    public static class VisualTreeHelper
    {
        public static DependencyObject? GetParent(DependencyObject reference) => reference.Parent;
        public static int GetChildrenCount(DependencyObject reference) => reference.Children.Count;
        public static DependencyObject GetChild(DependencyObject reference, int childIndex) => reference.Children[childIndex];
    }
}

namespace Microsoft.UI.Xaml.Automation.Peers
{
    public enum AccessibilityView { Raw = 0, Control = 1, Content = 2 }
}

namespace Microsoft.UI.Xaml.Automation
{
    using Microsoft.UI.Xaml.Automation.Peers;

    /// <summary>Screen-reader names and views, kept per element for the host stand-in.</summary>
    public static class AutomationProperties
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, string> names = new();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, object> views = new();
        public static void SetName(DependencyObject element, string value) => names.AddOrUpdate(element, value);
        public static string GetName(DependencyObject element) => names.TryGetValue(element, out var n) ? n : "";
        public static void SetAccessibilityView(DependencyObject element, AccessibilityView value) => views.AddOrUpdate(element, value);
    }
}

namespace Windows.ApplicationModel.DataTransfer
{
    public enum DataPackageOperation { None = 0, Copy = 1, Move = 2, Link = 4 }

    public sealed class DataPackage
    {
        internal string? Text;
        public DataPackageOperation RequestedOperation { get; set; }
        public void SetText(string value) => Text = value;
    }

    /// <summary>The system clipboard: one process-wide text slot here.</summary>
    public static class Clipboard
    {
        public static string? Text { get; private set; }
        /// <summary>
        /// Only the text of the package reaches the clipboard in this stub, and RequestedOperation
        /// is ignored, whereas WinUI's clipboard holds every format the package carries.
        /// </summary>
        public static void SetContent(DataPackage? content) => Text = content?.Text;
        /// <summary>
        /// Flush does nothing in this stub. In WinUI it keeps the clipboard content available after
        /// the app closes.
        /// </summary>
        public static void Flush() { }
    }
}
