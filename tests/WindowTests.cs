/*
 * Checks window-list, window-focus and an elevated helper against desktop files whose window
 * records carry extended style, owner, visibility, minimised and cloaked flags and a title.
 */
using System;
using System.IO;
using Xunit;

public class WindowTests {
    [Fact]
    public void ListShowsOnlyTheSwitcherWindowsInOrder() {
        var desktop = Helper.Desktop(
            "foreground 10",
            "window 10 100 Visible 0 0 0 0 v Ünïcode notes",
            "window 20 200 Minimised 0 0 0 0 vi Minimised",
            "window 30 300 Tool 0 0 0x80 0 v Tool",
            "window 40 400 Invisible 0 0 0 0 - Invisible",
            "window 50 500 Owned 0 0 0 10 v Owned",
            "window 60 600 Cloaked 0 0 0 0 vc Cloaked",
            "window 70 700 Untitled 0 0 0 0 v ",
            "window 80 800 OwnedApp 0 0 0x40000 10 v Owned app window");
        // Only the visible, minimised and owned app windows remain, in file order; the tool,
        // invisible, owned, cloaked and untitled ones are dropped.
        Assert.Equal((0, $"window 10 100 {Helper.Base64("Ünïcode notes")}\nwindow 20 200 {Helper.Base64("Minimised")}\nwindow 80 800 {Helper.Base64("Owned app window")}\n"),
            Helper.Run(desktop, null, "window-list"));
    }

    [Fact]
    public void FocusRestoresAWindowOfTheGivenProcessWhileTheLauncherIsForeground() {
        var desktop = Helper.Desktop("foreground 10", "window 10 100 Launcher 0 0 0 0 v Launcher", "window 20 200 Notepad 0 0 0 0 vi Notes");
        // Process 201 does not own window 20, so nothing is printed and window 10 stays in front.
        Assert.Equal((0, ""), Helper.Run(desktop, null, "window-focus", "20", "201", "100"));
        Assert.Contains("foreground 10\n", File.ReadAllText(desktop));
        Assert.Equal((0, "focused\n"), Helper.Run(desktop, null, "window-focus", "20", "200", "100"));
        Assert.Contains("foreground 20\n", File.ReadAllText(desktop));
        // The i flag is gone, so the minimised window was restored.
        Assert.Contains("window 20 200 Notepad 0 0 0 0 v Notes\n", File.ReadAllText(desktop));
        // Window 20 of process 200 is now in front rather than the launcher 100, so the switch is
        // refused.
        Assert.Equal((0, ""), Helper.Run(desktop, null, "window-focus", "10", "100", "100"));
    }

    [Fact]
    public void AnElevatedHelperRefusesAllButRemoval() {
        var desktop = Helper.Desktop("foreground 10", "window 10 100 Edit 0 0 0 0 v Notes");
        // Elevated, capture exits 1 with no output, while snippet-input-remove still succeeds.
        Assert.Equal((1, ""), Helper.RunElevated(desktop, "capture", "10", "0", "100"));
        Assert.Equal((0, ""), Helper.RunElevated(desktop, "snippet-input-remove", "Renbevex Desktop"));
    }
}
