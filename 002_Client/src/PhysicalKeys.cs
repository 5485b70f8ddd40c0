using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Client;

// Resolves a hardware key to a POSITIONAL code that does not change with the keyboard
// layout: the scan code is mapped to the virtual-key code the same physical key has on the
// US layout, so a binding stays on the same physical key on every layout.
public static class PhysicalKeys
{
    private const uint MapvkVkToChar = 2;
    private const uint MapvkVscToVkEx = 3;

    [DllImport("user32.dll", EntryPoint = "GetKeyboardLayout")]
    private static extern nint GetKeyboardLayout(uint threadId);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyEx")]
    private static extern uint MapVirtualKeyEx(uint code, uint mapType, nint layout);

    /// <summary>
    /// Reverse of ScanToUsVk; every value in that table is unique, so no entry is overwritten.
    /// </summary>
    private static Dictionary<int, uint> BuildUsVkToScan()
    {
        Dictionary<int, uint> map = new Dictionary<int, uint>();
        foreach (KeyValuePair<uint, int> pair in ScanToUsVk)
            map[pair.Value] = pair.Key;
        return map;
    }

    // Extended keys and keys without a scan code keep their own virtual-key code.
    public static int ToPositional(int vk, uint scanCode, bool extended)
    {
        // Extended keys such as arrows share scan codes with numpad keys, so their own code is
        // kept.
        if (extended || scanCode == 0)
            return vk;
        if (!ScanToUsVk.TryGetValue(scanCode, out int usVk))
            return vk;
        return usVk;
    }

    public static VirtualKey ToPositional(VirtualKey vk, uint scanCode, bool extended)
        => (VirtualKey)ToPositional((int)vk, scanCode, extended);

    public static VirtualKey FromEvent(KeyRoutedEventArgs e)
        => ToPositional(e.Key, e.KeyStatus.ScanCode, e.KeyStatus.IsExtendedKey);

    // The character the physical key behind a US-layout virtual-key code types on the active
    // keyboard layout, or null when there is none worth showing (the digit row included).
    public static string DisplayName(int usVk)
    {
        if (!UsVkToScan.TryGetValue(usVk, out uint scanCode))
            return null;
        // Scan codes 2-11 are the digit row, which is always labelled by its digit.
        if (scanCode >= 2 && scanCode <= 11)
            return null;
        try
        {
            // Uses the foreground window's thread layout, so the result follows the layout the
            // user is typing with, not this thread's.
            nint layout = GetKeyboardLayout(GetWindowThreadProcessId(GetForegroundWindow(), out _));
            uint vk = MapVirtualKeyEx(scanCode, MapvkVscToVkEx, layout);
            if (vk == 0)
                return null;
            // The high bit flags a dead key.
            uint ch = MapVirtualKeyEx(vk, MapvkVkToChar, layout) & 0x7FFFFFFF;
            // Control characters, space and DEL are not printable labels.
            if (ch <= 32 || ch == 127)
                return null;
            // Only characters up to U+024F, Latin through Latin Extended-B, are shown.
            if (ch > 0x24F)
                return null;
            // Example: on a layout where scan code 16 types 'a', the US key Q is labelled "A".
            return char.ToUpperInvariant((char)ch).ToString();
        }
        catch
        {
            // Any P/Invoke failure falls back to no label.
            return null;
        }
    }

    // Set-1 scan code -> virtual-key code of that key on the US layout.
    private static readonly Dictionary<uint, int> ScanToUsVk = new Dictionary<uint, int>
    {
        { 2, 49 }, { 3, 50 }, { 4, 51 }, { 5, 52 }, { 6, 53 }, { 7, 54 }, { 8, 55 }, { 9, 56 }, { 10, 57 }, { 11, 48 },
        { 12, 189 }, { 13, 187 },
        { 16, 81 }, { 17, 87 }, { 18, 69 }, { 19, 82 }, { 20, 84 }, { 21, 89 }, { 22, 85 }, { 23, 73 }, { 24, 79 }, { 25, 80 },
        { 26, 219 }, { 27, 221 },
        { 30, 65 }, { 31, 83 }, { 32, 68 }, { 33, 70 }, { 34, 71 }, { 35, 72 }, { 36, 74 }, { 37, 75 }, { 38, 76 },
        { 39, 186 }, { 40, 222 }, { 41, 192 }, { 43, 220 },
        { 44, 90 }, { 45, 88 }, { 46, 67 }, { 47, 86 }, { 48, 66 }, { 49, 78 }, { 50, 77 },
        { 51, 188 }, { 52, 190 }, { 53, 191 }, { 86, 226 }
    };

    private static readonly Dictionary<int, uint> UsVkToScan = BuildUsVkToScan();
}

public class MoveResult
{
    public bool IsSuccess { get; set; }
    public MapZone Zone { get; set; }
    public int NewX { get; set; }
    public int NewY { get; set; }
    public int NewZ { get; set; }
    public int IntendedX { get; set; }
    public int IntendedY { get; set; }
    public bool IsEdgeCollision { get; set; }
    public bool IsFirstCollision { get; set; }
    public bool IsWallSliding { get; set; }
    public int SlidWallX { get; set; }
    public int SlidWallY { get; set; }
    public string SlidWallSound { get; set; }
}

public class NPCProximity
{
    public string Name { get; set; } = EmptyValue.String;
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public string GreetSound { get; set; } = EmptyValue.String;
    public string FarewellSound { get; set; } = EmptyValue.String;
    public string InteractSound { get; set; } = EmptyValue.String;
    public bool IsInsideRadius { get; set; } = false;
    public bool HasInitialized { get; set; } = false;
    public string Map { get; set; } = GameConstants.StartingMap;
}
