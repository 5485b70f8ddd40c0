// Stand-in for the client's WinUI host (Platforms/Windows, absent here; not the real one). It does
// the host's part and no more: a UI loop as MAUI's dispatcher, the Essentials implementations, the
// client's own MauiProgram.CreateMauiApp(), the application and its one window with stand-in
// handlers, the window's lifecycle events, and key input read from stdin, one command a line:
//
//   <key>             press and release; <key> is a Windows.System.VirtualKey name (A, Number1,
//                     Enter, Up, F5, Escape, LeftShift…) or a VK code number, optionally after
//                     Shift+ / Ctrl+ / Alt+ (e.g. Shift+Tab, Ctrl+Alt+Delete)
//   hold <key> <ms>   press, auto-repeat as Windows does (500 ms delay, then every 33 ms), release
//   type <text>       text into the focused entry
//   wait <ms>         pause before the next line
//   quit              close the window (Deactivated, Destroying) and exit; so does the end of stdin
//
// A key goes where Windows sends it: first the low-level keyboard hooks (stubs/user32's
// stub_key_event; a hook may swallow it), then KeyDown/KeyUp routed from the focused element up
// to the window content, then what the focused control does with it (text into a text box,
// Enter completes an entry, Tab moves the focus, Enter/Space click a button).
// The system screen reader's announcements are printed as `say: <text>` on stdout.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace ClientHost;

static class Program
{
    // The client sends Console output to its log file; these keep the host's own streams.
    private static readonly TextWriter Out = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
    private static readonly TextWriter Err = new StreamWriter(Console.OpenStandardError()) { AutoFlush = true };

    public static void Say(string text) { lock (Out) Out.WriteLine("say: " + text); }

    public static void Error(string text) { lock (Err) Err.WriteLine("host: " + text); }

    public static void Main()
    {
        var input = Console.In;
        var loop = new UiLoop();
        DispatcherProvider.SetCurrent(loop);
        Essentials.Install(loop);
        var host = new Host(loop);
        loop.AfterEach = host.SyncFocus;
        loop.Dispatch(host.Start);
        new Thread(() => host.ReadInput(input)) { IsBackground = true, Name = "stdin" }.Start();
        loop.Run();
        Environment.Exit(0);
    }
}

sealed class Host(UiLoop loop)
{
    [DllImport("user32.dll")] private static extern int stub_key_event(int vk, int down);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] private static extern uint MapVirtualKeyEx(uint code, uint mapType, nint layout);

    private const int RepeatDelayMs = 500, RepeatIntervalMs = 33;
    private readonly ConditionalWeakTable<DependencyObject, IView> views = new();
    private IWindow? mauiWindow;
    private Microsoft.UI.Xaml.Window? window;
    private object? focusedSeen;
    private bool quitting;

    public void Register(DependencyObject platformView, IView view) => views.AddOrUpdate(platformView, view);

    /// <summary>What the WinUI host does at launch: app, its window with handlers, Created, Activated.</summary>
    public void Start()
    {
        var mauiApp = Client.MauiProgram.CreateMauiApp();
        var services = new HostServices(mauiApp.Services, this);
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        this.SetApplicationHandler(app, new MauiContext(services));
        var context = new MauiContext(services);
        mauiWindow = app.CreateWindow(new ActivationState(context));
        window = (Microsoft.UI.Xaml.Window)mauiWindow.ToHandler(context).PlatformView!;
        mauiWindow.Created();
        mauiWindow.Activated();
    }

    /// <summary>Closes the window as Windows does (it loses activation, then is destroyed) and ends the loop.</summary>
    public void Quit()
    {
        if (quitting) return;
        quitting = true;
        mauiWindow?.Deactivated();
        mauiWindow?.Destroying();
        loop.Stop();
    }

    public void ReadInput(TextReader input)
    {
        string? line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.TrimEnd('\r');
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            if (w[0] == "quit") break;
            try
            {
                switch (w[0])
                {
                    case "wait": Thread.Sleep(int.Parse(w[1])); break;
                    case "type": loop.Invoke(() => TypeText(line.TrimStart()[4..].TrimStart())); break;
                    case "hold": Press(w[1], int.Parse(w[2])); break;
                    default: Press(line.Trim(), 0); break;
                }
            }
            catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or ArgumentException)
            {
                Program.Error("cannot read \"" + line + "\": " + ex.Message);
            }
        }
        loop.Invoke(Quit);
    }

    /// <summary>A chord such as Ctrl+Shift+F5: modifiers down, the key down (held for holdMs with
    /// auto-repeat), the key up, modifiers up in reverse; each event is one UI work item.</summary>
    private void Press(string chord, int holdMs)
    {
        var names = chord.Split('+');
        var keys = names.Select(n => n.Trim().ToLowerInvariant() switch
        {
            "shift" => 0x10,
            "ctrl" or "control" => 0x11,
            "alt" => 0x12,
            var d when d.Length == 1 && char.IsAsciiDigit(d[0]) => d[0],
            var k => Enum.TryParse<VirtualKey>(k, true, out var vk) && (int)vk is > 0 and < 256 ? (int)vk : throw new ArgumentException("unknown key " + n),
        }).ToList();
        foreach (int vk in keys) loop.Invoke(() => Key(vk, true, false));
        var held = Stopwatch.StartNew();
        for (long next = RepeatDelayMs; next < holdMs; next += RepeatIntervalMs)
        {
            Thread.Sleep((int)Math.Max(0, next - held.ElapsedMilliseconds));
            loop.Invoke(() => Key(keys[^1], true, true));
        }
        Thread.Sleep((int)Math.Max(0, holdMs - held.ElapsedMilliseconds));
        for (int i = keys.Count - 1; i >= 0; i--) { int vk = keys[i]; loop.Invoke(() => Key(vk, false, false)); }
    }

    /// <summary>One key event, delivered as Windows delivers it (see the top of this file).</summary>
    private void Key(int vk, bool down, bool repeat)
    {
        if (quitting || stub_key_event(vk, down ? 1 : 0) != 0) return;
        var content = window?.Content;
        if (content == null) return;
        var source = Focused() ?? content;
        // WinUI reports the generic Shift/Ctrl/Alt codes; the scan code tells the side.
        int key = vk is 0xA0 or 0xA1 ? 0x10 : vk is 0xA2 or 0xA3 ? 0x11 : vk is 0xA4 or 0xA5 ? 0x12 : vk;
        var e = new KeyRoutedEventArgs((VirtualKey)key, new CorePhysicalKeyStatus
        {
            ScanCode = MapVirtualKeyEx((uint)vk, 0, 0),
            IsExtendedKey = vk is (>= 0x21 and <= 0x2E and not 0x29 and not 0x2A and not 0x2B) or 0x5B or 0x5C or 0x5D or 0x6F or 0x90 or 0xA3 or 0xA5,
            WasKeyDown = repeat,
            IsKeyReleased = !down,
        });
        source.RaiseKey(e, down);

        views.TryGetValue(source, out var view);
        if (down && source is TextBox box && view is ITextInput input)
        {
            if (key == 0x08) Edit(box, input, "", back: true);
            else if (Typed(key) is char c) Edit(box, input, c.ToString(), back: false);
        }
        if (e.Handled) return;
        if (down && key == 0x09) MoveFocus(back: GetAsyncKeyState(0x10) < 0);
        else if (view is IButton button && ((down && key == 0x0D) || (!down && key == 0x20))) { button.Pressed(); button.Released(); button.Clicked(); }
        else if (view is ICheckBox check && !down && key == 0x20) check.IsChecked = !check.IsChecked;
    }

    /// <summary>The character a key types on the US layout with the Shift state held now, or null.</summary>
    private static char? Typed(int vk)
    {
        if (GetAsyncKeyState(0x11) < 0 || GetAsyncKeyState(0x12) < 0) return null;
        bool shift = GetAsyncKeyState(0x10) < 0;
        const string oem = "\xBA;:\xBB=+\xBC,<\xBD-_\xBE.>\xBF/?\xC0`~\xDB[{\xDC\\|\xDD]}\xDE'\"";
        int i = oem.IndexOf((char)vk);
        return vk switch
        {
            >= 'A' and <= 'Z' => shift ? (char)vk : char.ToLowerInvariant((char)vk),
            >= '0' and <= '9' => shift ? ")!@#$%^&*("[vk - '0'] : (char)vk,
            >= 0x60 and <= 0x69 => (char)('0' + vk - 0x60),
            0x20 => ' ',
            0x6A => '*', 0x6B => '+', 0x6D => '-', 0x6E => '.', 0x6F => '/',
            _ when i >= 0 && i % 3 == 0 => oem[i + (shift ? 2 : 1)],
            _ => null,
        };
    }

    private void TypeText(string text)
    {
        if (Focused() is TextBox box && views.TryGetValue(box, out var v) && v is ITextInput input) Edit(box, input, text, back: false);
        else Program.Error("type: no entry has the focus");
    }

    /// <summary>Replaces the selection (or the character before the caret, for Backspace) as a
    /// TextBox does, then hands the text to the MAUI view, as the WinUI entry handler does.</summary>
    private static void Edit(TextBox box, ITextInput input, string text, bool back)
    {
        if (input.IsReadOnly) return;
        string old = box.Text;
        int start = Math.Clamp(box.SelectionStart, 0, old.Length), length = Math.Clamp(box.SelectionLength, 0, old.Length - start);
        if (back && length == 0 && start > 0) { start--; length = 1; }
        if (input.MaxLength >= 0) text = text[..Math.Min(text.Length, Math.Max(0, input.MaxLength - (old.Length - length)))];
        box.Text = old[..start] + text + old[(start + length)..];
        box.SelectionStart = start + text.Length;
        box.SelectionLength = 0;
        input.Text = box.Text;
    }

    /// <summary>The focused element while it is in the window and shown, else null.</summary>
    private UIElement? Focused()
    {
        var root = window?.Content?.XamlRoot;
        return root != null && FocusManager.GetFocusedElement(root) is UIElement f && f.XamlRoot == root
            && (!views.TryGetValue(f, out var v) || Usable(v)) ? f : null;
    }

    /// <summary>Visible and enabled, with every parent.</summary>
    private static bool Usable(IView view)
    {
        for (IElement? e = view; e != null; e = e.Parent)
            if (e is IView v && (v.Visibility != Visibility.Visible || !v.IsEnabled)) return false;
        return true;
    }

    public bool Focus(FrameworkElement platformView)
    {
        bool ok = platformView is Control c && views.TryGetValue(c, out var v) && Usable(v) && c.Focus(FocusState.Programmatic);
        SyncFocus();
        return ok;
    }

    public void Unfocus(FrameworkElement platformView)
    {
        if (Focused() == platformView) MoveFocus(back: false);
    }

    /// <summary>Tab: the next (or previous) usable tab stop in tree order.</summary>
    private void MoveFocus(bool back)
    {
        var stops = new List<Control>();
        void Walk(DependencyObject d)
        {
            if (d is Control { IsTabStop: true } c && views.TryGetValue(c, out var v) && Usable(v)) stops.Add(c);
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++) Walk(VisualTreeHelper.GetChild(d, i));
        }
        if (window?.Content is { } content) Walk(content);
        if (stops.Count == 0) return;
        int at = Focused() is Control f ? stops.IndexOf(f) : -1;
        int next = at < 0 ? (back ? stops.Count - 1 : 0) : (at + (back ? stops.Count - 1 : 1)) % stops.Count;
        stops[next].Focus(FocusState.Keyboard);
        SyncFocus();
    }

    /// <summary>Keeps MAUI's IsFocused (Focused/Unfocused events) in step with the WinUI focus,
    /// as the WinUI handlers' GotFocus/LostFocus do; runs after each UI work item.</summary>
    public void SyncFocus()
    {
        object? now = Focused();
        if (now == focusedSeen) return;
        var was = focusedSeen;
        focusedSeen = now;
        if (was is DependencyObject o && views.TryGetValue(o, out var ov)) ov.IsFocused = false;
        if (now is DependencyObject n && views.TryGetValue(n, out var nv)) nv.IsFocused = true;
    }
}
