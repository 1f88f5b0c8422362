// A stand-in for UI Automation's UIAutomationTypes assembly, part of the Windows host that these
// machines lack: the types of it that the helper uses, with the framework's names. Built beside
// Renbevex.Helper.exe, where Mono binds the helper's reference to it.
[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation {
    public class AutomationPattern { }

    public class AutomationProperty { }

    public class AutomationTextAttribute { }

    public sealed class ControlType {
        public static readonly ControlType Edit = new ControlType(), Document = new ControlType(), Text = new ControlType();

        ControlType() { }
    }

    public enum SupportedTextSelection { None, Single }
}

namespace System.Windows.Automation.Text {
    public enum TextPatternRangeEndpoint { Start, End }

    public enum TextUnit { Character }
}
