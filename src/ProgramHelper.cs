/*
 * Holds the helper's command-line entry point and a hidden window that reports clipboard changes
 * on standard output. Main chooses a mode from the arguments, and every mode except removal
 * requires the current process to pass IsOrdinaryProcess. The capture, target, inspect and insert
 * modes share one argument layout and print a single result word. ClipboardWindow listens for
 * clipboard updates and prints "blocked", "copy" or "copy <tick> <sequence>". A background thread
 * reads "sequence N" requests from stdin and posts message 0x8001 so the replies are written on
 * the window thread. End of input quits its message loop.
 */
using System;

sealed class ClipboardWindow : System.Windows.Forms.NativeWindow, IDisposable {
    /// <summary>
    /// Process id whose own clipboard writes are never reported as copies.
    /// </summary>
    readonly uint renbevex;
    readonly System.Collections.Concurrent.ConcurrentQueue<int> checks =
        new System.Collections.Concurrent.ConcurrentQueue<int>();

    internal ClipboardWindow(uint renbevex) {
        this.renbevex = renbevex;
        // A parent of -3 is HWND_MESSAGE, giving a message-only window.
        CreateHandle(new System.Windows.Forms.CreateParams { Parent = new IntPtr(-3) });
        // Registration is what delivers WM_CLIPBOARDUPDATE (0x031D) to WndProc; without it the
        // mode fails at startup.
        if (!Windows.AddClipboardFormatListener(Handle)) {
            throw new System.InvalidOperationException("Clipboard history is unavailable.");
        }
        IntPtr handle = Handle;
        new System.Threading.Thread(delegate () {
            string command;
            while ((command = Console.ReadLine()) != null) {
                int request;
                // "sequence 5" queues 5 and is answered "sequence 5 <current number>"; zero,
                // negative or non-numeric requests are ignored.
                if (command.StartsWith("sequence ", StringComparison.Ordinal) &&
                    int.TryParse(command.Substring(9), out request) && request >= 1) {
                    checks.Enqueue(request);
                    // A failed post means the window is gone, so the reader stops.
                    if (!Windows.PostMessage(handle, 0x8001, IntPtr.Zero, IntPtr.Zero)) {
                        return;
                    }
                }
            }
            // End of input posts wParam 1, which WndProc turns into ExitThread to end
            // Application.Run.
            Windows.PostMessage(handle, 0x8001, new IntPtr(1), IntPtr.Zero);
        }) { IsBackground = true }.Start();
        // Printed only after the listener is registered and the reader is running.
        Console.WriteLine("ready");
    }

    protected override void WndProc(ref System.Windows.Forms.Message message) {
        if (message.Msg == 0x8001) {
            if (message.WParam != IntPtr.Zero) {
                System.Windows.Forms.Application.ExitThread();
            } else {
                int request;
                if (checks.TryDequeue(out request)) {
                    Console.WriteLine("sequence {0} {1}", request, Windows.GetClipboardSequenceNumber());
                }
            }
        } else if (message.Msg == 0x031D) {
            // The sequence is read first and compared again after the owner lookups; a change
            // means the clipboard moved on during inspection, and it is reported as blocked.
            uint sequence = Windows.GetClipboardSequenceNumber();
            uint owner, foreground;
            Windows.GetWindowThreadProcessId(Windows.GetClipboardOwner(), out owner);
            Windows.GetWindowThreadProcessId(Windows.GetForegroundWindow(), out foreground);
            if (!MayRemember(owner) || sequence != Windows.GetClipboardSequenceNumber()) {
                Console.WriteLine("blocked");
            } else if (owner != 0 && owner == foreground && sequence != 0) {
                ulong when = Windows.GetTickCount64();
                Selection.CopySource source = Selection.CopiedFrom(owner);
                // A Protected result blocks, an Ordinary one gets the tick and sequence, and any
                // other result falls back to a bare "copy".
                if (source == Selection.CopySource.Protected || sequence != Windows.GetClipboardSequenceNumber()) {
                    Console.WriteLine("blocked");
                } else if (source == Selection.CopySource.Ordinary) {
                    Console.WriteLine("copy {0} {1}", when, sequence);
                } else {
                    Console.WriteLine("copy");
                }
            } else {
                Console.WriteLine("copy");
            }
        }
        base.WndProc(ref message);
    }

    /// <summary>
    /// This returns false for marked content, for copies by the renbevex process itself, for
    /// processes that are not ordinary, for the named password managers, and whenever the owner
    /// cannot be inspected. An owner of 0 has no process to check and is allowed.
    /// </summary>
    bool MayRemember(uint owner) {
        // This is the same marker OneNotePaste places, so its own temporary pastes are blocked
        // here.
        if (Windows.IsClipboardFormatAvailable(Windows.RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing"))) {
            return false;
        }
        if (owner == renbevex) {
            return false;
        }
        if (owner == 0) {
            return true;
        }
        IntPtr process = Windows.OpenProcess(Windows.PROCESS_QUERY_LIMITED_INFORMATION, false, owner);
        try {
            if (!Windows.IsOrdinaryProcess(process)) {
                return false;
            }
            using (System.Diagnostics.Process source = System.Diagnostics.Process.GetProcessById((int)owner)) {
                // Matching is by lowercase substring, so a process named "KeePassXC" becomes
                // "keepassxc" and is refused.
                string name = source.ProcessName.ToLowerInvariant();
                return !name.Contains("1password") && !name.Contains("keepass") &&
                    !name.Contains("bitwarden") && !name.Contains("lastpass") &&
                    !name.Contains("passbolt") && !name.Contains("authy");
            }
        } catch (Exception) {
            // For example, GetProcessById throws if the owner exited after the handle was opened,
            // and that counts as not allowed.
            return false;
        } finally {
            if (process != IntPtr.Zero) {
                Windows.CloseHandle(process);
            }
        }
    }

    public void Dispose() {
        // The listener is removed before the window it targets is destroyed.
        Windows.RemoveClipboardFormatListener(Handle);
        DestroyHandle();
    }
}

static class Program {
    [MTAThread]
    static int Main(string[] args) {
        // Removal is handled before the ordinary-process check, so it runs in any process; every
        // other mode returns 1 when that check fails.
        if (args.Length == 2 && args[0] == "snippet-input-remove") {
            return SnippetInputSetup.Run(args[1], false);
        }
        if (!Windows.IsOrdinaryProcess(Windows.GetCurrentProcess())) {
            return 1;
        }
        if (args.Length == 3 && args[0] == "snippet-input") {
            return SnippetCatalog.Run(args[1], args[2]);
        }
        if (args.Length == 2 && args[0] == "snippet-input-install") {
            return SnippetInputSetup.Run(args[1], true);
        }
        uint renbevex;
        // The broker needs a launcher id other than 0 and uint.MaxValue.
        if (args.Length == 2 && args[0] == "broker" && uint.TryParse(args[1], out renbevex) &&
            renbevex != 0 && renbevex != uint.MaxValue) {
            using (ShortcutWindow shortcut = new ShortcutWindow(renbevex)) {
                System.Windows.Forms.Application.Run();
            }
            return 0;
        }
        if (args.Length == 2 && args[0] == "clipboard-watch" && uint.TryParse(args[1], out renbevex) && renbevex != 0) {
            using (new ClipboardWindow(renbevex)) {
                System.Windows.Forms.Application.Run();
            }
            return 0;
        }
        if (args.Length == 1 && args[0] == "window-list") {
            Windows.ListSwitcherWindows();
            return 0;
        }
        long window;
        uint process, launcher;
        if (args.Length == 4 && args[0] == "window-focus" && long.TryParse(args[1], out window) &&
            uint.TryParse(args[2], out process) && uint.TryParse(args[3], out launcher)) {
            // "focused" is printed only on success, but the exit code is 0 either way.
            if (Windows.SwitchToWindow(new IntPtr(window), process, launcher)) {
                Console.WriteLine("focused");
            }
            return 0;
        }
        long windowHandle, focusHandle;
        bool capture = args.Length == 4 && args[0] == "capture";
        bool target = args.Length == 4 && args[0] == "target";
        bool inspect = args.Length == 5 && args[0] == "inspect-onenote" && (args[4] == "0" || args[4] == "1");
        uint requestedProcess = 0;
        // Insert arguments: window, focus, process, a nonzero requested process, the mode "insert"
        // or "replace", and a last value passed through to Selection.Insert.
        bool insert = args.Length == 7 && args[0] == "insert" &&
            uint.TryParse(args[4], out requestedProcess) && requestedProcess != 0 &&
            (args[5] == "insert" || args[5] == "replace");
        // Malformed arguments exit with 2; every mode except capture also needs a nonzero focus
        // handle.
        if ((!capture && !target && !inspect && !insert) || !long.TryParse(args[1], out windowHandle) ||
            !long.TryParse(args[2], out focusHandle) || !uint.TryParse(args[3], out process) ||
            (!capture && focusHandle == 0)) {
            return 2;
        }
        Source source = new Source(new IntPtr(windowHandle), new IntPtr(focusHandle), process);
        try {
            if (capture) {
                Console.WriteLine(Selection.Read(source));
            } else if (target) {
                Console.WriteLine(Selection.Target(source));
            } else if (inspect) {
                Selection.InspectOneNote(source, args[4] == "1");
            } else {
                string encoded = Console.ReadLine();
                // At most 32768 Base64 characters, which decode to at most 24576 bytes, before the
                // 8192-character text limit below.
                if (encoded == null || encoded.Length > 32768) {
                    return 2;
                }
                // Invalid Base64 or invalid UTF-8 throws here and is caught below as a refused
                // insert.
                string text = new System.Text.UTF8Encoding(false, true).GetString(Convert.FromBase64String(encoded));
                if (text.Length == 0 || text.Length > 8192) {
                    return 2;
                }
                foreach (char character in text) {
                    // Any control character other than tab, CR or LF rejects the whole text with
                    // exit code 2.
                    if (char.IsControl(character) && character != '\t' && character != '\r' && character != '\n') {
                        return 2;
                    }
                }
                Console.WriteLine(Selection.Insert(source, text, requestedProcess, args[5], args[6])
                    ? "inserted" : RefusedInsert(source));
            }
        } catch (Exception) {
            // After an exception, insert still classifies the refusal, while other modes print
            // "unavailable".
            Console.WriteLine(insert ? RefusedInsert(source) : "unavailable");
        }
        return 0;
    }

    static string RefusedInsert(Source source) {
        // "source-active" means the OneNote canvas is still active under IsActive(true); otherwise
        // the refusal is "unavailable".
        return (!source.IsOneNoteCanvas() || !source.IsActive(true)) ? "unavailable" : "source-active";
    }
}
