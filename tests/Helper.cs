using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Starts the built helper under Mono as the launcher does, on a desktop file of the test's
/// (WINDOWS_DESKTOP) in a new folder that also holds Mono's registry (MONO_REGISTRY_PATH).
/// </summary>
static class Helper {
    internal static readonly string Folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48"));

    internal static string Desktop(params string[] lines) {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "desktop");
        File.WriteAllLines(path, lines);
        return path;
    }

    internal static string Base64(string text) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));

    internal static (int Code, string Output) Run(string desktop, string input, params string[] args) {
        return Start(desktop, input, "", args);
    }

    /// <summary>
    /// The shell that starts Mono first writes the token of its own process id, which Mono then
    /// keeps.
    /// </summary>
    internal static (int Code, string Output) RunElevated(string desktop, params string[] args) {
        return Start(desktop, null, "echo \"token $$ elevated\" >> \"$WINDOWS_DESKTOP\"; ", args);
    }

    static (int Code, string Output) Start(string desktop, string input, string before, string[] args) {
        var start = new ProcessStartInfo("bash") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { "-c", before + "exec mono \"$0\" \"$@\"", Path.Combine(Folder, "Renbevex.Helper.exe") }) start.ArgumentList.Add(arg);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["WINDOWS_DESKTOP"] = desktop;
        start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Path.GetDirectoryName(desktop), "registry");
        using (var process = Process.Start(start)) {
            process.StandardInput.Write(input ?? "");
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }
}
