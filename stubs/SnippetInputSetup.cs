// A stand-in for Renbevex.SnippetInput.Setup.exe, the installer of the text-input service, which
// these machines can't have. Built beside Renbevex.Helper.exe, where snippet-input-install and
// snippet-input-remove run it: --install and --remove each print what was asked and exit 0;
// anything else exits 1.
using System;

static class SnippetInputSetup {
    static int Main(string[] args) {
        if (args.Length != 1 || (args[0] != "--install" && args[0] != "--remove")) {
            return 1;
        }
        Console.WriteLine(args[0].Substring(2));
        return 0;
    }
}
