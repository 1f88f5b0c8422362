/*
 * Checks a profile's registered in-process snippet library, then streams snippet payloads from
 * stdin into a per-user named shared-memory section. Run prints "missing", "ready" or "upgrade"
 * depending on the library's SHA-256 digest, then writes each base64 line into the mapping under a
 * sequence counter. It returns 0 when finished, 1 for identity, mapping or decoding failures, and
 * 2 for payloads out of range.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

internal static class SnippetCatalog {
    /// <summary>
    /// Mapping size in bytes: an 8-byte header followed by up to Capacity - 8 payload bytes.
    /// </summary>
    const int Capacity = 1700000;
    /// <summary>
    /// Only these three profile names have a class id; any other profile returns null, which
    /// callers treat as unknown.
    /// </summary>
    internal static string ServiceId(string profile) {
        switch (profile) {
            case "Renbevex Desktop": return "{ABD5B251-1AF4-4ABC-8CA7-7D600C1FF2F0}";
            case "Renbevex Desktop Alpha": return "{30A8DA19-BF4F-4DF7-AC91-DA985302C582}";
            case "Renbevex Desktop Owner Preview": return "{B5197008-24EE-49FF-A09A-449398914537}";
            default: return null;
        }
    }
    /// <summary>
    /// Accepts the HKLM InprocServer32 path only if it lies directly in the profile's Program Files
    /// folder. The file name must match the fixed stem, optionally followed by a dash and 64 hex
    /// characters.
    /// </summary>
    internal static string Registered(string profile) {
        var id = ServiceId(profile);
        if (id == null) return null;
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Renbevex", "Text Input", profile);
        using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Classes\\CLSID\\" + id + "\\InprocServer32")) {
            var path = key?.GetValue(null) as string;
            return path != null && String.Equals(Path.GetDirectoryName(path), root, StringComparison.OrdinalIgnoreCase)
                && Regex.IsMatch(Path.GetFileName(path), @"\ARenbevex\.SnippetInput(?:-[0-9a-f]{64})?\.dll\z", RegexOptions.IgnoreCase) ? path : null;
        }
    }
    internal static int Run(string profile, string digest) {
        var library = Registered(profile);
        if (library == null || !File.Exists(library)) { Console.WriteLine("missing"); return 0; }
        bool ready;
        // The digest is compared case-insensitively against the file's uppercase hex SHA-256.
        using (var stream = File.OpenRead(library)) using (var sha = System.Security.Cryptography.SHA256.Create()) ready = String.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), digest, StringComparison.OrdinalIgnoreCase);
        using (var identity = WindowsIdentity.GetCurrent()) {
            var user = identity.User;
            if (user == null) return 1;
            var security = new MemoryMappedFileSecurity();
            // Drops inherited rules so the current user's read-write rule is the only access
            // entry.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new AccessRule<MemoryMappedFileRights>(user, MemoryMappedFileRights.ReadWrite, AccessControlType.Allow));
            try {
                // CreateNew throws IOException if the name already exists, which returns 1.
                using (var mapping = MemoryMappedFile.CreateNew("Local\\RenbevexSnippets." + user.Value + "." + profile, Capacity, MemoryMappedFileAccess.ReadWrite, MemoryMappedFileOptions.None, security, HandleInheritability.None))
                using (var view = mapping.CreateViewAccessor()) {
                    int sequence = 0;
                    Console.WriteLine(ready ? "ready" : "upgrade");
                    for (var line = Console.ReadLine(); line != null; line = Console.ReadLine()) {
                        // A line over 3,400,000 base64 characters is rejected before decoding.
                        if (line.Length > 3400000) return 2;
                        var bytes = Convert.FromBase64String(line);
                        if (bytes.Length < 2 || bytes.Length > Capacity - 8) return 2;
                        // The counter is odd while a payload is written and even once it is
                        // complete; for example, the first line writes 1, then its length at
                        // offset 4 and bytes at offset 8, then 2.
                        view.Write( 0L, Interlocked.Increment(ref sequence));
                        Thread.MemoryBarrier();
                        view.Write(4L, bytes.Length);
                        view.WriteArray(8L, bytes, 0, bytes.Length);
                        Thread.MemoryBarrier();
                        view.Write(0L, Interlocked.Increment(ref sequence));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is FormatException) {
                return 1;
            }
        }
        return 0;
    }
}
