/*
 * Declares the user32 functions, constants and structs behind clipboard watching, hotkeys, focus
 * tracking and synthetic input, plus helpers built on them. GetWindowLongPtr and SetWindowLongPtr
 * choose the 64-bit or 32-bit export by pointer size. ProcessId, AppName and IsPasteTarget turn a
 * window handle into its owning process and decide whether a paste may be sent there.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Kept.Windows.Platform;

/// <summary>The user32 calls that the clipboard bridge and the drop pad make.</summary>
internal static class Native
{
    /// <summary>
    /// Window-long index and extended-style bits as defined by the Win32 headers; IsPasteTarget
    /// tests the two style bits.
    /// </summary>
    internal const int GWL_EXSTYLE = -20;
    internal const int WS_EX_TOOLWINDOW = 0x00000080;
    internal const int WS_EX_NOACTIVATE = 0x08000000;
    /// <summary>
    /// GetAncestor flag for the root window, used to tell top-level windows from child windows.
    /// </summary>
    private const uint GA_ROOT = 2;

    /// <summary>
    /// Callback shape for SetWinEventHook; the delegate passed in must stay referenced for as long
    /// as the hook is set, or the garbage collector can free it while user32 still calls it.
    /// </summary>
    internal delegate void WinEventCallback(nint hook, uint eventType, nint window, int objectId,
        int childId, uint threadId, uint time);

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    internal static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module,
        WinEventCallback callback, uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    internal static extern bool UnhookWinEvent(nint hook);

    /// <summary>
    /// SetLastError lets callers read the Win32 error code after a false result.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool AddClipboardFormatListener(nint window);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RemoveClipboardFormatListener(nint window);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll")]
    internal static extern nint GetClipboardOwner();

    [DllImport("user32.dll")]
    internal static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    internal static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    internal static extern short GetAsyncKeyState(int key);

    /// <summary>
    /// size must be the marshalled size of Input, which SendInput checks against the size it
    /// expects.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint window, uint flags);

    // 32-bit user32 exports only the Long forms; the Ptr names exist on 64-bit.
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr64(nint window, int index, nint value);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong32(nint window, int index, int value);

    /// <summary>
    /// On 64-bit the Ptr export is called; on 32-bit the int result widens to nint.
    /// </summary>
    internal static nint GetWindowLongPtr(nint window, int index) =>
        nint.Size == 8 ? GetWindowLongPtr64(window, index) : GetWindowLong32(window, index);

    internal static nint SetWindowLongPtr(nint window, int index, nint value) =>
        nint.Size == 8 ? SetWindowLongPtr64(window, index, value) : SetWindowLong32(window, index, (int)value);

    /// <summary>The id of the process that owns the window, or 0 for none.</summary>
    internal static int ProcessId(nint window)
    {
        // A zero handle returns 0 without calling user32.
        if (window == 0) return 0;
        GetWindowThreadProcessId(window, out uint id);
        return (int)id;
    }

    /// <summary>The owning process's name without ".exe", as Settings' ignored apps list it, or ""
    /// when it can't be read.</summary>
    internal static string AppName(nint window)
    {
        int id = ProcessId(window);
        if (id == 0) return "";
        try
        {
            // The Process object is disposed after its name is read; a process that has already
            // exited raises one of the caught exceptions, giving "".
            using var process = Process.GetProcessById(id);
            return process.ProcessName;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException
            or Win32Exception or NotSupportedException)
        {
            return "";
        }
    }

    /// <summary>A visible top-level window of another process that can take focus, so a paste can
    /// go to it. Tool windows such as the taskbar are left out.</summary>
    internal static bool IsPasteTarget(nint window)
    {
        // Rejects null, destroyed, hidden or child windows; GetAncestor with GA_ROOT returns the
        // window itself only for a top-level window.
        if (window == 0 || !IsWindow(window) || !IsWindowVisible(window)
            || GetAncestor(window, GA_ROOT) != window) return false;
        int id = ProcessId(window);
        // Windows of this same process, such as the panel, are never targets.
        if (id == 0 || id == Environment.ProcessId) return false;
        long style = GetWindowLongPtr(window, GWL_EXSTYLE);
        // Windows marked no-activate or tool windows can't take a paste.
        return (style & (WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW)) == 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Point
    {
        public int X;
        public int Y;
    }

    /// <summary>INPUT: 40 bytes on 64-bit, 28 on 32-bit, which SendInput checks.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Input
    {
        /// <summary>
        /// Type tells user32 which union member to read.
        /// </summary>
        public uint Type;
        public InputUnion Data;
    }

    /// <summary>MOUSEINPUT is the largest member, so it sets the union's size.</summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct InputUnion
    {
        /// <summary>
        /// Both members start at offset 0 and overlay each other, as the C union does.
        /// </summary>
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct KeyboardInput
    {
        /// <summary>
        /// Key holds a virtual-key code and Scan a hardware scan code; Flags tells which one
        /// applies and marks a key release.
        /// </summary>
        public ushort Key;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }
}
