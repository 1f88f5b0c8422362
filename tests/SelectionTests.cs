/*
 * Runs the helper's capture, target, insert and inspect-onenote commands on desktop files with one
 * focused element, and checks their output and how insert rewrites the element's text and
 * selection. Selection lines carry a SHA-256 of the element's runtime ID, and insert must be given
 * the stamp that target printed for the same element and selection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class SelectionTests {
    static readonly string Pid = Environment.ProcessId.ToString();

    /// <summary>
    /// Lower-case hex SHA-256 of the ASCII bytes, the form in which the helper prints its hashes.
    /// </summary>
    static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// A window of this test's process whose focus is child 21, of the class and style given,
    /// holding the element given.
    /// </summary>
    static string Field(string type, string className, string style, string flags, int start, int end, string text) {
        return Helper.Desktop("foreground 20", $"window 20 {Pid} Notepad 21 0 0 0 v Notes", $"child 21 20 {className} {style}",
            $"element 21 42.1 {type} {className} {flags} {start} {end} {text}");
    }

    [Fact]
    public void CaptureReadsTheSelectionOfAnOrdinaryEdit() {
        // Characters 6 to 11 of "hello world" are "world", and runtime ID 42.1 is hashed as
        // "42,1".
        Assert.Equal((0, $"selection {Helper.Base64("world")} {Hash("42,1")}\n"),
            Helper.Run(Field("edit", "Edit", "0", "n", 6, 11, "hello world"), null, "capture", "20", "21", Pid));
        Assert.Equal((0, "empty\n"), Helper.Run(Field("edit", "Edit", "0", "n", 6, 6, "hello world"), null, "capture", "20", "21", Pid));
        // Style 0x20, ES_PASSWORD on the child window, makes the same selection unavailable.
        Assert.Equal((0, "unavailable\n"), Helper.Run(Field("edit", "Edit", "0x20", "n", 6, 11, "hello world"), null, "capture", "20", "21", Pid));
    }

    [Fact]
    public void InsertAtAnEditCaretNeedsTheStampOfTarget() {
        var desktop = Field("edit", "Edit", "0", "n", 5, 5, "hello");
        // The stamp hashes the runtime ID hash together with the kind and the caret's 5 and 5.
        var stamp = "insert " + Hash(Hash("42,1") + ":insert:5:5");
        Assert.Equal((0, stamp + "\n"), Helper.Run(desktop, null, "target", "20", "21", Pid));
        var insert = new[] { "insert", "20", "21", Pid, "1" }.Concat(stamp.Split(' ')).ToArray();
        // " world" at caret 5 gives "hello world" with the caret at 5 + 6 = 11.
        Assert.Equal((0, "inserted\n"), Helper.Run(desktop, Helper.Base64(" world"), insert));
        Assert.EndsWith("element 21 42.1 edit Edit n 11 11 hello world\n", File.ReadAllText(desktop));
        // The caret is now at 11, so the old stamp no longer matches and nothing is inserted.
        Assert.Equal((0, "unavailable\n"), Helper.Run(desktop, Helper.Base64("!"), insert));
        // Text holding a BEL control character ends with exit code 2, and the text stays as it
        // was.
        Assert.Equal(2, Helper.Run(desktop, Helper.Base64("a\u0007b"), insert).Code);
        Assert.EndsWith("hello world\n", File.ReadAllText(desktop));
    }

    [Fact]
    public void InsertTypesOverADocumentSelection() {
        var desktop = Field("document", "Chrome_RenderWidgetHostHWND", "0", "v", 1, 3, "xyzw");
        var stamp = "replace " + Hash(Hash("42,1") + ":replace:1:3");
        Assert.Equal((0, stamp + "\n"), Helper.Run(desktop, null, "target", "20", "21", Pid));
        Assert.Equal((0, "inserted\n"), Helper.Run(desktop, Helper.Base64("A\r\nB"), new[] { "insert", "20", "21", Pid, "1" }.Concat(stamp.Split(' ')).ToArray()));
        // "A\r\nB" over "yz" leaves "xA", one line break and "Bw", with the caret at 1 + 3 = 4;
        // the file stores the break as \n.
        Assert.EndsWith(" 4 4 xA\\nBw\n", File.ReadAllText(desktop));
    }

    [Fact]
    public void TargetRefusesAReadOnlyField() {
        // ES_READONLY (0x800) on an edit, or the r flag on a value element, makes target print an
        // empty line.
        Assert.Equal((0, "\n"), Helper.Run(Field("edit", "Edit", "0x800", "n", 0, 0, "fixed"), null, "target", "20", "21", Pid));
        Assert.Equal((0, "\n"), Helper.Run(Field("document", "Viewer", "0", "vr", 0, 0, "fixed"), null, "target", "20", "21", Pid));
    }

    [Fact]
    public void InspectOneNoteStampsTheCanvasAndReadsItsSelection() {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // A copy of sleep named ONENOTE gives a live process of that name for 60 seconds, killed
        // afterwards.
        File.Copy("/bin/sleep", Path.Combine(folder, "ONENOTE"));
        using (var onenote = Process.Start(Path.Combine(folder, "ONENOTE"), "60")) {
            try {
                var pid = onenote.Id.ToString();
                var desktop = Helper.Desktop("foreground 30", $"window 30 {pid} Framework::CFrame 31 0 0 0 v Notebook",
                    "child 31 30 OneNote::DocumentCanvas 0", "element 31 7.3 document - - 3 6 ab cde fg");
                // The canvas stamp hashes focus handle 31 with the runtime ID hash, and selection
                // 3 to 6 of "ab cde fg" is "cde".
                Assert.Equal((0, $"insert {Hash("31:" + Hash("7,3"))}\nselection {Helper.Base64("cde")} {Hash("7,3")}\n"),
                    Helper.Run(desktop, null, "inspect-onenote", "30", "31", pid, "1"));
            } finally {
                onenote.Kill();
            }
        }
    }
}
