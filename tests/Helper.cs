using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Starts the built helper under Mono as the launcher does, on a desktop file of the test's.
/// </summary>
static class Helper {
    internal static readonly string Folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48"));

    internal static (int Code, string Output) Run(string input, IDictionary<string, string> environment, params string[] args) {
        var start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Folder, "Renbevex.Helper.exe"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var pair in environment ?? new Dictionary<string, string>()) start.Environment[pair.Key] = pair.Value;
        using (var process = Process.Start(start)) {
            process.StandardInput.Write(input ?? "");
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }
}
