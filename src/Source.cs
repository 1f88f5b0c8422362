using System;
using System.Runtime.InteropServices;

/// <summary>
/// The window that a command acts on: the foreground window, its thread's keyboard-focus window
/// and its process.
/// </summary>
sealed class Source {
    internal readonly IntPtr Window, Focus;
    internal readonly uint Process;

    internal Source(IntPtr window, IntPtr focus, uint process) {
        Window = window;
        Focus = focus;
        Process = process;
    }

    /// <summary>
    /// This returns null when there is no foreground window, and when its thread has no focus
    /// window while allowNoFocus is false.
    /// </summary>
    internal static Source Active(bool allowNoFocus = true) {
        IntPtr window = Windows.GetForegroundWindow();
        uint process;
        uint thread = Windows.GetWindowThreadProcessId(window, out process);
        GuiThreadInfo info = new GuiThreadInfo { Size = Marshal.SizeOf(typeof(GuiThreadInfo)) };
        if (window == IntPtr.Zero || thread == 0 || !GetGUIThreadInfo(thread, ref info) ||
            (!allowNoFocus && info.Focus == IntPtr.Zero)) {
            return null;
        }
        return new Source(window, info.Focus, process);
    }

    internal bool IsActive(bool allowNoFocus = true) {
        Source active = Active(allowNoFocus);
        return active != null && active.Window == Window && active.Focus == Focus && active.Process == Process;
    }

    internal bool IsWindowsTerminal() {
        return Windows.ClassName(Window) == "CASCADIA_HOSTING_WINDOW_CLASS";
    }

    internal bool IsOneNoteCanvas() {
        return Windows.ClassName(Focus) == "OneNote::DocumentCanvas";
    }

    [StructLayout(LayoutKind.Sequential)]
    struct GuiThreadInfo {
        public int Size, Flags;
        public IntPtr Active, Focus, Capture, MenuOwner, MoveSize, Caret;
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")] static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);
}
