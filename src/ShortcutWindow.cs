/*
 * Acts as the hotkey broker: a hidden window holds one global hotkey and exchanges lines with a
 * launcher process over stdin and stdout. Commands read on a background thread are queued and run
 * on the window thread through posted message 0x8001. "register" swaps the hotkey and "confirm"
 * asks whether the captured source is still usable. A hotkey press captures the active source,
 * hooks foreground changes, starts an 850 ms expiry and prints an "activate" line whose serial
 * confirm must echo. A foreground switch, the expiry or a matching confirm drops the source.
 */
using System;

sealed class ShortcutWindow : System.Windows.Forms.NativeWindow, IDisposable {
    readonly Windows.WinEvent onForeground;
    readonly uint launcherProcess;
    readonly System.Collections.Concurrent.ConcurrentQueue<string> commands =
        new System.Collections.Concurrent.ConcurrentQueue<string>();
    readonly SelectionClock selectionClock = new SelectionClock();
    /// <summary>
    /// The interval also bounds the elapsed-time check in confirm, so both agree on when a capture
    /// is stale.
    /// </summary>
    readonly System.Windows.Forms.Timer expiry = new System.Windows.Forms.Timer { Interval = 850 };
    int hotkey;
    int serial;
    uint modifiers, key;
    Source source;
    IntPtr foregroundHook;
    long started;

    internal ShortcutWindow(uint launcherProcess) {
        this.launcherProcess = launcherProcess;
        // Kept in a field so the delegate stays reachable while the native hook uses it.
        onForeground = ForegroundChanged;
        expiry.Tick += delegate { ForgetSource(); };
        CreateHandle(new System.Windows.Forms.CreateParams { Parent = new IntPtr(-3) });
        IntPtr handle = Handle;
        new System.Threading.Thread(delegate () {
            ReadCommands(handle);
        }) { IsBackground = true }.Start();
    }

    void ReadCommands(IntPtr handle) {
        string command;
        while ((command = Console.ReadLine()) != null) {
            commands.Enqueue(command);
            // A failed post means the window is gone; at end of input, wParam 1 quits the message
            // loop.
            if (!Windows.PostMessage(handle, 0x8001, IntPtr.Zero, IntPtr.Zero)) {
                return;
            }
        }
        Windows.PostMessage(handle, 0x8001, new IntPtr(1), IntPtr.Zero);
    }

    protected override void WndProc(ref System.Windows.Forms.Message message) {
        // 0x0312 is WM_HOTKEY, and wParam carries the id given to RegisterHotKey.
        if (message.Msg == 0x0312 && hotkey != 0 && message.WParam.ToInt32() == hotkey) {
            Activate();
        } else if (message.Msg == 0x8001) {
            if (message.WParam != IntPtr.Zero) {
                System.Windows.Forms.Application.ExitThread();
            } else {
                string command;
                if (commands.TryDequeue(out command)) {
                    Dispatch(command);
                }
            }
        }
        base.WndProc(ref message);
    }

    void Dispatch(string command) {
        // Expected forms: "register <id> <mods> <key> [0|1]" and "confirm <id> <serial>";
        // "register 7 6 32 1" registers mods 6 and key 32, enables the selection clock and replies
        // "reply 7 1".
        string[] parts = command.Split(' ');
        int id;
        if (parts.Length < 3 || !int.TryParse(parts[1], out id)) {
            return;
        }
        uint mods, virtualKey;
        int request;
        if (parts[0] == "register" && (parts.Length == 4 || (parts.Length == 5 && (parts[4] == "1" || parts[4] == "0"))) &&
            uint.TryParse(parts[2], out mods) && uint.TryParse(parts[3], out virtualKey)) {
            bool replaced = ReplaceHotkey(mods, virtualKey);
            if (replaced) {
                // The clock is enabled only for a real key with the flag "1", and it is left
                // unchanged when the swap fails.
                selectionClock.SetEnabled(virtualKey != 0 && parts.Length == 5 && parts[4] == "1");
            }
            Reply(id, replaced);
        } else if (parts[0] == "confirm" && parts.Length == 3 && int.TryParse(parts[2], out request)) {
            // Elapsed ms is ticks times 1000 over Frequency: at 10,000,000 ticks per second,
            // 9,000,000 ticks give 900 ms, which is not under 850, so the capture is not ready.
            bool ready = source != null && request == serial &&
                (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000 /
                System.Diagnostics.Stopwatch.Frequency < expiry.Interval && source.IsActive();
            if (ready) {
                Windows.AllowSetForegroundWindow(launcherProcess);
            }
            // A confirm carrying an older serial does not drop a newer capture.
            if (request == serial) {
                ForgetSource();
            }
            Reply(id, ready);
        }
    }

    bool ReplaceHotkey(uint mods, uint virtualKey) {
        // Re-registering the same combination succeeds without touching the system hotkey.
        if (virtualKey == key && mods == modifiers) {
            return true;
        }
        // Ids 1 and 2 alternate so the new key is registered before the old one is removed; 0x4000
        // is MOD_NOREPEAT. If registration fails, the old hotkey stays.
        int replacement = hotkey == 1 ? 2 : 1;
        if (virtualKey != 0 && !Windows.RegisterHotKey(Handle, replacement, mods | 0x4000, virtualKey)) {
            return false;
        }
        // If the old hotkey cannot be removed, the new one is withdrawn so that only one is held.
        if (hotkey != 0 && !Windows.UnregisterHotKey(Handle, hotkey)) {
            if (virtualKey != 0) {
                Windows.UnregisterHotKey(Handle, replacement);
            }
            return false;
        }
        // A key of 0 clears the hotkey entirely.
        hotkey = virtualKey == 0 ? 0 : replacement;
        modifiers = mods;
        key = virtualKey;
        return true;
    }

    void Activate() {
        ForgetSource();
        started = System.Diagnostics.Stopwatch.GetTimestamp();
        source = Source.Active();
        if (source == null) {
            return;
        }
        // Watches EVENT_SYSTEM_FOREGROUND (0x0003) system-wide, out of context.
        foregroundHook = Windows.SetWinEventHook(0x0003, 0x0003, IntPtr.Zero, onForeground, 0, 0, 0);
        // The recheck covers a focus change that happened before the hook existed.
        if (foregroundHook == IntPtr.Zero || !source.IsActive()) {
            ForgetSource();
            return;
        }
        Windows.AllowSetForegroundWindow(launcherProcess);
        // Wraps from int.MaxValue to 1, so an issued serial is never 0 or negative.
        serial = serial == int.MaxValue ? 1 : serial + 1;
        expiry.Start();
        ulong when = Windows.GetTickCount64();
        string selection = selectionClock.AtLaunch(source);
        string flavor = source.IsWindowsTerminal() ? " terminal" :
            source.IsOneNoteCanvas() ? " onenote" : "";
        Console.WriteLine("activate {0} {1} {2} {3} {4} {5}{6}", serial, source.Window.ToInt64(),
            source.Focus.ToInt64(), source.Process, when, selection, flavor);
    }

    void ForegroundChanged(IntPtr hook, uint type, IntPtr window, int obj, int child, uint thread, uint time) {
        // Any foreground change to another window drops the capture.
        if (source != null && source.Window != window) {
            ForgetSource();
        }
    }

    void ForgetSource() {
        expiry.Stop();
        source = null;
        if (foregroundHook != IntPtr.Zero) {
            Windows.UnhookWinEvent(foregroundHook);
        }
        foregroundHook = IntPtr.Zero;
    }

    static void Reply(int request, bool success) {
        Console.WriteLine("reply {0} {1}", request, success ? 1 : 0);
    }

    public void Dispose() {
        // Unhooks and stops the timer before disposing it, then releases the hotkey while the
        // window handle still exists.
        ForgetSource();
        expiry.Dispose();
        selectionClock.Dispose();
        if (hotkey != 0) {
            Windows.UnregisterHotKey(Handle, hotkey);
        }
        DestroyHandle();
    }
}
