/*
 * Pastes text into the source window by taking over the clipboard for a moment, offering the text
 * through delayed rendering, and then restoring what the clipboard held before. Insert builds an
 * instance whose constructor prepares the text. Paste then copies every existing format into owned
 * global memory, empties the clipboard, adds an exclusion marker and an empty Unicode text slot,
 * and sends the paste chord. It pumps messages until WndProc hands over the text in answer to the
 * source's render request. Dispose puts the snapshot back only while this window still owns the
 * clipboard, and frees whatever memory the system did not take.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

sealed class OneNotePaste : NativeWindow, IDisposable {
    /// <summary>
    /// Standard clipboard format numbers for ANSI, OEM and Unicode text and the locale; these are
    /// the only predefined formats Snapshot will copy.
    /// </summary>
    const uint AnsiText = 1, OemText = 7, UnicodeText = 13, Locale = 16;
    /// <summary>
    /// 773 is WM_RENDERFORMAT; the second constant caps the combined size of all copied formats at
    /// 16 MiB.
    /// </summary>
    const int RenderFormat = 773, MaximumSnapshotBytes = 16777216;
    readonly Source source;
    readonly uint exclusion = Windows.RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");
    /// <summary>
    /// Maps each copied format to a global handle this instance owns until SetClipboardData accepts
    /// it or Dispose frees it.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<uint, IntPtr> original = new System.Collections.Generic.Dictionary<uint, IntPtr>();
    IntPtr pasteText;
    /// <summary>
    /// sent stops WndProc answering render requests before the chord goes out; rendered records
    /// that the text was handed over.
    /// </summary>
    bool sent, rendered;

    OneNotePaste(Source source, string text) {
        this.source = source;
        CreateHandle(new CreateParams());
        // CRLF is first collapsed so bare LFs can be expanded without doubling: "a\r\nb\nc"
        // becomes "a\r\nb\r\nc". The trailing NUL terminates the Unicode text, and a failed
        // allocation leaves zero, which Paste rejects.
        pasteText = Allocate(Encoding.Unicode.GetBytes(text.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\0"));
    }

    /// <summary>
    /// The using block makes Dispose restore the clipboard whether Paste succeeds, fails or throws.
    /// </summary>
    internal static bool Insert(Source source, string text) {
        using (OneNotePaste paste = new OneNotePaste(source, text)) {
            return paste.Paste();
        }
    }

    bool Paste() {
        if (pasteText == IntPtr.Zero || exclusion == 0 || !Open()) {
            return false;
        }
        try {
            // Snapshot runs before EmptyClipboard so nothing is lost, and focus and modifier keys
            // are rechecked last so the clipboard is only cleared when the paste can go ahead.
            if (!Snapshot() || !source.IsActive() || !Windows.ModifiersReleased() || !EmptyClipboard() ||
                !WriteExclusion()) {
                return false;
            }
            // A null handle registers delayed rendering; the system later sends WM_RENDERFORMAT to
            // this window, which became owner through OpenClipboard(Handle) and EmptyClipboard.
            SetClipboardData(UnicodeText, IntPtr.Zero);
        } finally {
            CloseClipboard();
        }
        if (!Windows.IsClipboardFormatAvailable(UnicodeText)) {
            return false;
        }
        sent = Windows.SendPasteChord(source);
        if (!sent) {
            return false;
        }
        System.Diagnostics.Stopwatch timeout = System.Diagnostics.Stopwatch.StartNew();
        // Waits up to 500 ms, pumping messages so WndProc can run, and stops early once rendered,
        // once another window takes the clipboard, or when the source loses focus.
        while (!rendered && timeout.ElapsedMilliseconds < 500 &&
            Windows.GetClipboardOwner() == Handle && source.IsActive()) {
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
        }
        return rendered;
    }

    bool Open() {
        // Up to 12 attempts 10 ms apart, about 120 ms, for when another process holds the
        // clipboard open.
        for (int attempt = 0; attempt < 12; attempt++) {
            if (OpenClipboard(Handle)) {
                return true;
            }
            System.Threading.Thread.Sleep(10);
        }
        return false;
    }

    bool Snapshot() {
        // Contents already carrying the exclusion or viewer-ignore marker are not copied, which
        // aborts the paste.
        if (Windows.IsClipboardFormatAvailable(exclusion) ||
            Windows.IsClipboardFormatAvailable(Windows.RegisterClipboardFormat("Clipboard Viewer Ignore"))) {
            return false;
        }
        uint format = 0;
        ulong copied = 0;
        while ((format = EnumClipboardFormats(format)) != 0) {
            // Registered formats (0xC000 and above) and the four text-related predefined formats
            // are copied; any other predefined format aborts the paste before the clipboard is
            // touched.
            if (format < 0xC000 && format != AnsiText && format != OemText &&
                format != UnicodeText && format != Locale) {
                return false;
            }
            IntPtr memory = GetClipboardData(format);
            ulong size = GlobalSize(memory).ToUInt64();
            // Written as a subtraction so it cannot overflow: with 16,000,000 bytes already
            // copied, an 800,000-byte format exceeds the remaining 777,216 and aborts. A size of
            // zero aborts too.
            if (size == 0 || size > (ulong)MaximumSnapshotBytes - copied) {
                return false;
            }
            copied += size;
            IntPtr locked = GlobalLock(memory);
            if (locked == IntPtr.Zero) {
                return false;
            }
            byte[] bytes = new byte[(int)size];
            try {
                Marshal.Copy(locked, bytes, 0, bytes.Length);
            } finally {
                GlobalUnlock(memory);
            }
            IntPtr snapshot = Allocate(bytes);
            if (snapshot == IntPtr.Zero) {
                return false;
            }
            original.Add(format, snapshot);
        }
        // EnumClipboardFormats returns 0 both at the end and on failure; a last error of 0 marks a
        // normal end.
        return Marshal.GetLastWin32Error() == 0;
    }

    bool WriteExclusion() {
        // Four zero bytes serve as the marker data; on success the system owns them, and on
        // failure they are freed here.
        IntPtr marker = Allocate(new byte[4]);
        if (marker == IntPtr.Zero) {
            return false;
        }
        if (SetClipboardData(exclusion, marker) != IntPtr.Zero) {
            return true;
        }
        GlobalFree(marker);
        return false;
    }

    static IntPtr Allocate(byte[] bytes) {
        // 0x0002 is GMEM_MOVEABLE, the kind of memory the clipboard accepts; a zero result is
        // returned to the caller unchanged.
        IntPtr memory = GlobalAlloc(0x0002, new UIntPtr((uint)bytes.Length));
        if (memory == IntPtr.Zero) {
            return memory;
        }
        IntPtr locked = GlobalLock(memory);
        if (locked == IntPtr.Zero) {
            GlobalFree(memory);
            return IntPtr.Zero;
        }
        try {
            Marshal.Copy(bytes, 0, locked, bytes.Length);
        } finally {
            GlobalUnlock(memory);
        }
        return memory;
    }

    protected override void WndProc(ref Message message) {
        if (message.Msg == RenderFormat && sent && message.WParam.ToInt64() == UnicodeText) {
            uint owner;
            // The text is supplied only while the clipboard is opened by a window of the source
            // process, so any other reader asking first gets nothing. After success the system
            // owns the memory, so the field is cleared to keep Dispose from freeing it.
            if (source.IsActive() && Windows.GetWindowThreadProcessId(GetOpenClipboardWindow(), out owner) != 0 &&
                owner == source.Process && pasteText != IntPtr.Zero &&
                SetClipboardData(UnicodeText, pasteText) != IntPtr.Zero) {
                rendered = true;
                pasteText = IntPtr.Zero;
            }
        }
        base.WndProc(ref message);
    }

    public void Dispose() {
        // Ownership is checked before opening and again after, because another window may take the
        // clipboard in between.
        if (Windows.GetClipboardOwner() == Handle && Open()) {
            try {
                if (Windows.GetClipboardOwner() == Handle && EmptyClipboard()) {
                    foreach (System.Collections.Generic.KeyValuePair<uint, IntPtr> pair in original) {
                        // A successful call hands the handle to the system; a refused one is still
                        // ours and is freed. Clearing afterwards keeps the loop below from freeing
                        // handed-over memory.
                        if (SetClipboardData(pair.Key, pair.Value) == IntPtr.Zero) {
                            GlobalFree(pair.Value);
                        }
                    }
                    original.Clear();
                }
            } finally {
                CloseClipboard();
            }
        }
        // Reached with entries only when restoring was skipped, so the snapshot is discarded.
        foreach (IntPtr handle in original.Values) {
            GlobalFree(handle);
        }
        if (pasteText != IntPtr.Zero) {
            GlobalFree(pasteText);
        }
        DestroyHandle();
    }

    [DllImport("user32.dll")] static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] static extern bool CloseClipboard();
    [DllImport("user32.dll")] static extern bool EmptyClipboard();
    [DllImport("user32.dll")] static extern IntPtr GetOpenClipboardWindow();
    [DllImport("user32.dll", SetLastError=true)] static extern uint EnumClipboardFormats(uint previous);
    [DllImport("user32.dll")] static extern IntPtr GetClipboardData(uint format);
    [DllImport("user32.dll")] static extern IntPtr SetClipboardData(uint format, IntPtr data);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalAlloc(uint flags, UIntPtr size);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr memory);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr memory);
    [DllImport("kernel32.dll")] static extern UIntPtr GlobalSize(IntPtr memory);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalFree(IntPtr memory);
}
