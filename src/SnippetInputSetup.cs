/*
 * Runs the bundled setup executable elevated to install or remove a profile's snippet library and
 * returns its exit code. It returns 2 for an unknown profile, 0 for a removal with nothing
 * registered, 1 for a missing executable or a launch or IO failure, and 3 for native error 1223.
 * When the assembly carries signer metadata, the executable's Authenticode thumbprint must match
 * it first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

internal static class SnippetInputSetup {
    internal static int Run(string profile, bool install) {
        if (SnippetCatalog.ServiceId(profile) == null) return 2;
        if (!install && SnippetCatalog.Registered(profile) == null) return 0;
        var setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Renbevex.SnippetInput.Setup.exe");
        if (!File.Exists(setup)) return 1;
        try {
            // Hold the file open so it cannot be replaced while its signature is checked.
            using (File.Open(setup, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                var expectedSigner = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
                    .SingleOrDefault(item => item.Key == "RenbevexSnippetInputSigner")?.Value;
                // With no signer metadata, the publisher check is skipped.
                if (expectedSigner != null && !PublisherMatches(setup, expectedSigner)) return 1;
                // The runas verb requests elevation and needs UseShellExecute.
                var start = new ProcessStartInfo(setup, install ? "--install" : "--remove") {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                using (var process = Process.Start(start)) {
                    if (process == null) return 1;
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
        }
        catch (System.ComponentModel.Win32Exception ex) {
            return ex.NativeErrorCode == 1223 ? 3 : 1;
        }
        catch (IOException) {
            return 1;
        }
        catch (UnauthorizedAccessException) {
            return 1;
        }
    }

    /// <summary>
    /// The path travels base64-encoded inside the script so quotes in it cannot break the command.
    /// The whole script is UTF-16LE base64, as -EncodedCommand requires.
    /// </summary>
    static bool PublisherMatches(string executable, string expected) {
        var path = Convert.ToBase64String(Encoding.UTF8.GetBytes(executable));
        var command = "$p=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + path + "'));"
            + "$s=Get-AuthenticodeSignature -LiteralPath $p; if ($s.Status -eq 'Valid') {$s.SignerCertificate.Thumbprint}";
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            "-NoProfile -NonInteractive -EncodedCommand " + encoded) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        using (var process = Process.Start(start)) {
            // After 15 seconds without exit, the process is killed and the check fails.
            if (process == null || !process.WaitForExit(15000)) { process?.Kill(); return false; }
            // A thumbprint is printed only for a Valid signature, so any other status leaves empty
            // output and no match.
            return process.ExitCode == 0 && String.Equals(process.StandardOutput.ReadToEnd().Trim(), expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
