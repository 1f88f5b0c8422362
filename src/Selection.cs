/*
 * Reads the focused text selection through UI Automation and inserts text back into a field only
 * while that field's fingerprint still matches. Stamp builds the fingerprint from the field's
 * runtime id, the mode and the selection's character offsets, hashed with SHA-256. Target hands
 * out that stamp, and Insert recomputes it and compares it before sending any text. Read reports a
 * status string: "unavailable", "empty", or "selection" followed by base64 UTF-8 text and a field
 * id. Each public entry point opens a limited-query handle to the source process, requires
 * Windows.IsOrdinaryProcess, and closes the handle in finally.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Automation;
using System.Windows.Automation.Text;

internal static class Selection {
    /// <summary>
    /// Unknown when the focused control cannot be tied to the copying process, Protected when it is
    /// a password field, Ordinary when it sits inside the source window.
    /// </summary>
    internal enum CopySource {
        Unknown,
        Ordinary,
        Protected
    }

    /// <summary>
    /// Chooses how Insert delivers text: Unicode through Windows.SendUnicode, ClassicEdit through
    /// EM_REPLACESEL, and OneNote through OneNotePaste.Insert.
    /// </summary>
    enum InsertionPath {
        Unicode,
        ClassicEdit,
        OneNote
    }

    /// <summary>
    /// TextLimit caps the characters Read returns. OffsetLimit caps how far Offset walks back, and
    /// Stamp rejects any offset that reaches it.
    /// </summary>
    const int TextLimit = 8192;
    const int OffsetLimit = 65536;

    /// <summary>
    /// Returns "insert &lt;hash&gt;", "replace &lt;hash&gt;" or null; the insertion path is not
    /// needed here.
    /// </summary>
    internal static string Target(Source source) {
        var process = Windows.OpenProcess(Windows.PROCESS_QUERY_LIMITED_INFORMATION, false, source.Process);
        try {
            InsertionPath ignored;
            return Windows.IsOrdinaryProcess(process) ? Stamp(source, out ignored) : null;
        }
        finally {
            if (process != IntPtr.Zero) Windows.CloseHandle(process);
        }
    }

    /// <summary>
    /// Prints one stdout line with the OneNoteTarget stamp or "unavailable", then optionally the
    /// Read status; the flush pushes the first line out before the slower read starts.
    /// </summary>
    internal static void InspectOneNote(Source source, bool readSelection) {
        var process = Windows.OpenProcess(Windows.PROCESS_QUERY_LIMITED_INFORMATION, false, source.Process);
        try {
            if (!Windows.IsOrdinaryProcess(process) || !source.IsActive(true) || !source.IsOneNoteCanvas() || IsPasswordWindow(source.Focus)) {
                return;
            }

            var focused = AutomationElement.FocusedElement;
            Console.WriteLine(OneNoteTarget(source, focused) ?? "unavailable");
            if (readSelection) {
                Console.Out.Flush();
                Console.WriteLine(Read(source, focused));
            }
        }
        finally {
            if (process != IntPtr.Zero) Windows.CloseHandle(process);
        }
    }

    /// <summary>
    /// Collapses a clone onto the chosen endpoint, then moves its start backward by up to 65536
    /// characters; the negated count moved is the offset. Example: an endpoint at character 42
    /// returns -42 from MoveEndpointByUnit, giving 42.
    /// </summary>
    static int Offset(TextPatternRange range, TextPatternRangeEndpoint endpoint) {
        var moving = range.Clone();
        moving.MoveEndpointByRange(TextPatternRangeEndpoint.Start, range, endpoint);
        return -moving.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -OffsetLimit);
    }

    /// <summary>
    /// Returns null to refuse. The out path starts as Unicode, becomes ClassicEdit for Edit and
    /// RichEdit window classes, and becomes OneNote for the canvas class.
    /// </summary>
    static string Stamp(Source source, out InsertionPath path) {
        path = InsertionPath.Unicode;
        if (source.IsWindowsTerminal()) return null;
        if (!source.IsActive(false) || IsPasswordWindow(source.Focus)) return null;
        var className = Windows.ClassName(source.Focus);
        if (className == null) return null;
        var classic = className.Equals("Edit", StringComparison.OrdinalIgnoreCase) || className.StartsWith("RichEdit", StringComparison.OrdinalIgnoreCase);
        if (classic) path = InsertionPath.ClassicEdit;
        // Classic edit controls expose read-only through the ES_READONLY style bit, so they are
        // refused before any automation call.
        if (classic && (Windows.GetWindowLongPtr(source.Focus, Windows.GWL_STYLE).ToInt64() & Windows.ES_READONLY) != 0) return null;

        var focused = AutomationElement.FocusedElement;
        // The canvas gets an offset-free insert stamp from OneNoteTarget.
        if (className == "OneNote::DocumentCanvas") {
            path = InsertionPath.OneNote;
            return OneNoteTarget(source, focused);
        }
        object patternValue;
        if (!SafeFocusedControl(focused, source) || !focused.TryGetCurrentPattern(TextPattern.Pattern, out patternValue)) return null;
        var ranges = ((TextPattern)patternValue).GetSelection();
        // Exactly one selection range is required. Focus is rechecked because the selection query
        // is a cross-process call.
        if (ranges == null || ranges.Length != 1 || !StillFocused(source, focused)) return null;
        var range = ranges[0];

        // For non-classic controls, ValuePattern decides read-only when it is present. Otherwise
        // the range attribute must be exactly false, so mixed or unsupported values also refuse.
        if (!classic) {
            object valuePattern;
            if (focused.TryGetCurrentPattern(ValuePattern.Pattern, out valuePattern)) {
                if (((ValuePattern)valuePattern).Current.IsReadOnly) return null;
            }
            else {
                object readOnlyAttribute = range.GetAttributeValue(TextPattern.IsReadOnlyAttribute);
                if (!object.Equals(readOnlyAttribute, false)) return null;
            }
        }

        object attribute = range.GetAttributeValue(TextPattern.IsHiddenAttribute);
        if (object.Equals(attribute, true) || object.Equals(attribute, TextPattern.MixedAttributeValue)) return null;
        // A collapsed range (start equals end) is a caret, so mode is insert; anything else is
        // replace.
        var mode = range.CompareEndpoints(TextPatternRangeEndpoint.Start, range, TextPatternRangeEndpoint.End) == 0 ? "insert" : "replace";
        var start = Offset(range, TextPatternRangeEndpoint.Start);
        var end = mode == "insert" ? start : Offset(range, TextPatternRangeEndpoint.End);
        if (start >= OffsetLimit || end >= OffsetLimit || start > end || !StillFocused(source, focused)) return null;
        var fieldId = FieldId(focused);
        // Example: fieldId F with a replace selection from 3 to 8 hashes "F:replace:3:8" and
        // returns "replace <64 hex chars>". Moving the caret or selection changes the stamp.
        return fieldId == null ? null : mode + " " + Hash(fieldId + ":" + mode + ":" + start + ":" + end);
    }

    /// <summary>
    /// Hashes the comma-joined runtime id, such as "42,7,3". It returns null when the element has
    /// no runtime id.
    /// </summary>
    internal static string FieldId(AutomationElement element) {
        var runtime = element.GetRuntimeId();
        if (runtime != null && runtime.Length > 0) return Hash(String.Join(",", runtime));
        return null;
    }

    /// <summary>
    /// Returns 64 lowercase hex characters.
    /// </summary>
    static string Hash(string value) {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(value))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// mode and stamp are the two halves of an earlier Stamp result. If the target is not
    /// foreground, it is raised only when the current foreground belongs to the launcher process
    /// and source.Window is still owned by source.Process; activation is then polled up to 8 times
    /// at 20 ms intervals.
    /// </summary>
    internal static bool Insert(Source source, string text, uint launcher, string mode, string stamp) {
        var process = Windows.OpenProcess(Windows.PROCESS_QUERY_LIMITED_INFORMATION, false, source.Process);
        try {
            if (!Windows.IsOrdinaryProcess(process)) return false;
            if (!source.IsActive(false)) {
                uint foreground;
                Windows.GetWindowThreadProcessId(Windows.GetForegroundWindow(), out foreground);
                uint owner;
                Windows.GetWindowThreadProcessId(source.Window, out owner);
                if (foreground != launcher || owner != source.Process || !Windows.SetForegroundWindow(source.Window)) return false;
                for (int attempt = 0; attempt < 8 && !source.IsActive(false); attempt++) System.Threading.Thread.Sleep(20);
            }
            // Waits up to about 240 ms for Windows.ModifiersReleased before any input is sent.
            for (int attempt = 0; attempt < 12 && !Windows.ModifiersReleased(); attempt++) System.Threading.Thread.Sleep(20);
            InsertionPath revalidated;
            // A different stamp means a moved caret, a changed field or a different path, so
            // nothing is sent.
            if (!String.Equals(Stamp(source, out revalidated), mode + " " + stamp, StringComparison.Ordinal) || !source.IsActive(false)) return false;
            if (revalidated == InsertionPath.OneNote) return OneNotePaste.Insert(source, text);
            if (revalidated == InsertionPath.Unicode) return Windows.SendUnicode(source, text);
            IntPtr result;
            // A wParam of 1 makes the replacement undoable. The call fails if the window hangs or
            // does not answer within 200 ms.
            return Windows.SendMessageTimeout(source.Focus, Windows.EM_REPLACESEL, new IntPtr(1), text, Windows.SMTO_ABORTIFHUNG, 200, out result) != IntPtr.Zero;
        }
        finally {
            if (process != IntPtr.Zero) Windows.CloseHandle(process);
        }
    }

    internal static string Read(Source source) {
        var process = Windows.OpenProcess(Windows.PROCESS_QUERY_LIMITED_INFORMATION, false, source.Process);
        try {
            if (!Windows.IsOrdinaryProcess(process) || !source.IsActive(true)) return "unavailable";
            return Read(source, AutomationElement.FocusedElement);
        }
        finally {
            if (process != IntPtr.Zero) Windows.CloseHandle(process);
        }
    }

    /// <summary>
    /// Checks the control in order: password window, safe control, TextPattern with selection
    /// support, a single range, visible text, and focus and password state again around the
    /// capture.
    /// </summary>
    static string Read(Source source, AutomationElement focused) {
        var terminal = TerminalSelection(focused, source);
        // Terminal controls can have no focused child window, and only then is the password-window
        // check skipped.
        if (!terminal || source.Focus != IntPtr.Zero) {
            if (IsPasswordWindow(source.Focus)) return "unavailable";
        }
        if (!SafeFocusedControl(focused, source, terminal)) return "unavailable";

        object pattern;
        if (!focused.TryGetCurrentPattern(TextPattern.Pattern, out pattern)) return "unavailable";
        var textPattern = (TextPattern)pattern;
        if (textPattern.SupportedTextSelection == SupportedTextSelection.None) return "unavailable";

        var ranges = textPattern.GetSelection();
        if (ranges == null || ranges.Length == 0) return "empty";
        if (ranges.Length != 1) return "unavailable";

        var range = ranges[0];
        // Some terminal host controls throw this specific COMException from CompareEndpoints; only
        // that case is swallowed, and the read continues.
        try {
            if (range.CompareEndpoints(TextPatternRangeEndpoint.Start, range, TextPatternRangeEndpoint.End) == 0) return "empty";
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x80004005) && terminal && source.IsWindowsTerminal()) {
        }
        object attribute = range.GetAttributeValue(TextPattern.IsHiddenAttribute);
        if (object.Equals(attribute, true) || object.Equals(attribute, TextPattern.MixedAttributeValue)) return "unavailable";
        if (!StillFocused(source, focused) || !HasSafePasswordValue(focused, terminal)) return "unavailable";

        // Ask for one unit more than the limit so an oversized selection is detected.
        var captured = range.GetText(TextLimit + 1);
        if (captured == null || captured.Length > TextLimit || !StillFocused(source, focused) || !HasSafePasswordValue(focused, terminal)) return "unavailable";
        if (captured.Length == 0) return "empty";
        // The strict encoder throws on unpaired surrogates instead of substituting. "-" stands in
        // for a missing field id.
        return "selection " + Convert.ToBase64String(new UTF8Encoding(false, true).GetBytes(captured)) + " " + (FieldId(focused) ?? "-");
    }

    static bool StillFocused(Source source, AutomationElement focused) {
        return source.IsActive(true) && focused.Equals(AutomationElement.FocusedElement);
    }

    /// <summary>
    /// True only for a TermControl text element inside a process named WindowsTerminal, or a
    /// Document element inside a conhost or OpenConsole process, and only when the element belongs
    /// to source.Process.
    /// </summary>
    static bool TerminalSelection(AutomationElement focused, Source source) {
        if (focused == null || focused.Current.ProcessId != (int)source.Process) return false;
        var classNameWindow = Windows.ClassName(source.Window);
        if (classNameWindow != "CASCADIA_HOSTING_WINDOW_CLASS" && classNameWindow != "ConsoleWindowClass") return false;
        using (var process = Process.GetProcessById((int)source.Process)) {
            if (classNameWindow == "CASCADIA_HOSTING_WINDOW_CLASS") {
                return process.ProcessName.Equals("WindowsTerminal", StringComparison.OrdinalIgnoreCase) && focused.Current.ClassName == "TermControl" && focused.Current.ControlType == ControlType.Text;
            }
            return (process.ProcessName.Equals("conhost", StringComparison.OrdinalIgnoreCase) || process.ProcessName.Equals("OpenConsole", StringComparison.OrdinalIgnoreCase)) && focused.Current.ControlType == ControlType.Document;
        }
    }

    /// <summary>
    /// The stamp uses only the focus window handle and the field id, with no offsets, so it stays
    /// stable while the caret moves within the canvas.
    /// </summary>
    static string OneNoteTarget(Source source, AutomationElement focused) {
        if (focused == null || !focused.Current.HasKeyboardFocus || Windows.ClassName(source.Window) != "Framework::CFrame"
            || !BelongsToWindow(focused, source)) return null;
        using (var process = Process.GetProcessById((int)source.Process)) {
            if (!process.ProcessName.Equals("ONENOTE", StringComparison.OrdinalIgnoreCase)) return null;
        }
        var root = source.Focus.ToInt64().ToString();
        var fieldId = FieldId(focused);
        if (fieldId == null || !StillFocused(source, focused)) return null;
        return "insert " + Hash(root + ":" + fieldId);
    }

    /// <summary>
    /// The control must belong to the source process, hold keyboard focus and report IsPassword as
    /// false. Non-terminal controls must also be Edit or Document elements inside the source
    /// window.
    /// </summary>
    static bool SafeFocusedControl(AutomationElement focused, Source source, bool terminal = false) {
        if (focused == null || focused.Current.ProcessId != (int)source.Process || !focused.Current.HasKeyboardFocus || !HasSafePasswordValue(focused, terminal)) return false;
        var type = focused.Current.ControlType;
        if (!terminal && type != ControlType.Edit && type != ControlType.Document) return false;
        return BelongsToWindow(focused, source);
    }

    /// <summary>
    /// Walks raw-view parents at most 32 levels. Any ancestor from another process, or marked as a
    /// password, fails the walk; an ancestor whose native handle equals source.Window passes it.
    /// </summary>
    static bool BelongsToWindow(AutomationElement focused, Source source) {
        for (int depth = 0; focused != null && depth < 32; depth++) {
            if (focused.Current.ProcessId != (int)source.Process || focused.Current.IsPassword) return false;
            if (new IntPtr(focused.Current.NativeWindowHandle) == source.Window) return true;
            focused = TreeWalker.RawViewWalker.GetParent(focused);
        }
        return false;
    }

    /// <summary>
    /// owner is the process id to compare against the active source. Any exception yields Unknown.
    /// </summary>
    internal static CopySource CopiedFrom(uint owner) {
        try {
            var source = Source.Active(false);
            if (source == null || source.Process != owner || source.Focus == IntPtr.Zero) return CopySource.Unknown;
            if (IsPasswordWindow(source.Focus)) return CopySource.Protected;

            var focused = AutomationElement.FocusedElement;
            if (focused == null || focused.Current.ProcessId != (int)source.Process || !StillFocused(source, focused)) return CopySource.Unknown;
            if (focused.Current.IsPassword) return CopySource.Protected;
            return BelongsToWindow(focused, source) ? CopySource.Ordinary : CopySource.Unknown;
        }
        catch (Exception) {
            return CopySource.Unknown;
        }
    }

    static bool HasSafePasswordValue(AutomationElement element, bool terminal = false) {
        // Passing true makes an unsupplied property come back as NotSupported instead of a
        // default. Only an explicit false passes, except that terminals also accept NotSupported
        // (&& binds tighter than ||).
        object value = element.GetCurrentPropertyValue(AutomationElement.IsPasswordProperty, true);
        return object.Equals(value, false) || terminal && value == AutomationElement.NotSupported;
    }

    static bool IsPasswordWindow(IntPtr window) {
        var className = Windows.ClassName(window);
        // An unreadable class name counts as a password window. Only Edit and RichEdit classes are
        // checked for ES_PASSWORD.
        if (className == null) return true;
        if (className.Equals("Edit", StringComparison.OrdinalIgnoreCase) || className.StartsWith("RichEdit", StringComparison.OrdinalIgnoreCase)) return (Windows.GetWindowLongPtr(window, Windows.GWL_STYLE).ToInt64() & Windows.ES_PASSWORD) != 0;
        return false;
    }
}
