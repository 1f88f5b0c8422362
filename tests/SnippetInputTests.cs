using System.IO;
using Xunit;

public class SnippetInputTests {
    /// <summary>
    /// Registers the profile's library in Mono's HKEY_LOCAL_MACHINE beside the desktop file. Mono's
    /// Program Files folder is empty, so the path is relative.
    /// </summary>
    static void Register(string desktop, string id, string profile) {
        var key = Path.Combine(Path.GetDirectoryName(desktop), "registry/LocalMachine/software/classes/clsid", id, "inprocserver32");
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "values.xml"),
            $"<values><value name=\"\" type=\"string\">Renbevex/Text Input/{profile}/Renbevex.SnippetInput.dll</value></values>");
    }

    [Fact]
    public void RemoveAnswersBeforeAnyWindowsCall() {
        var desktop = Helper.Desktop();
        // An unknown profile name ends with exit code 2, while removing "Renbevex Desktop" with
        // nothing registered exits 0 and prints nothing.
        Assert.Equal(2, Helper.Run(desktop, null, "snippet-input-remove", "Renbevex Desktop Beta").Code);
        Assert.Equal((0, ""), Helper.Run(desktop, null, "snippet-input-remove", "Renbevex Desktop"));
    }

    [Fact]
    public void InstallAndRemoveRunTheSetupProgram() {
        var desktop = Helper.Desktop();
        Assert.Equal((0, "install\n"), Helper.Run(desktop, null, "snippet-input-install", "Renbevex Desktop Alpha"));
        // "Renbevex" alone is not an accepted profile and gives exit code 2.
        Assert.Equal(2, Helper.Run(desktop, null, "snippet-input-install", "Renbevex").Code);
        Register(desktop, "{30a8da19-bf4f-4df7-ac91-da985302c582}", "Renbevex Desktop Alpha");
        Assert.Equal((0, "remove\n"), Helper.Run(desktop, null, "snippet-input-remove", "Renbevex Desktop Alpha"));
    }

    [Fact]
    public void SnippetInputReportsAMissingLibrary() {
        var desktop = Helper.Desktop();
        Register(desktop, "{abd5b251-1af4-4abc-8ca7-7d600c1ff2f0}", "Renbevex Desktop");
        // The CLSID is registered but its library file does not exist, so the command prints
        // missing.
        Assert.Equal((0, "missing\n"), Helper.Run(desktop, null, "snippet-input", "Renbevex Desktop", "00"));
    }
}
