// A stand-in for UI Automation's UIAutomationClient assembly, part of the Windows host that these
// machines lack: the members of it that the helper uses on capture, target, insert and
// inspect-onenote, with the framework's names. Built beside Renbevex.Helper.exe, where Mono binds
// the helper's reference to it. It reads the same desktop file as stubs/windows.c
// (WINDOWS_DESKTOP): the focused element is the `element` record of the foreground window's focus
// window, and its parent is that top-level window, whose own parent is null.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Automation.Text;

[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation {
    public sealed class AutomationElement {
        public static readonly AutomationProperty IsPasswordProperty = new AutomationProperty();
        public static readonly object NotSupported = new object();
        // The fields of the window record and of the element record, which is null for the window
        // itself.
        internal readonly string[] window, element;

        AutomationElement(string[] window, string[] element) {
            this.window = window;
            this.element = element;
        }

        public static AutomationElement FocusedElement {
            get {
                var foreground = Record("foreground", 2, null);
                var window = foreground == null ? null : Record("window", 10, foreground[1]);
                var element = window == null ? null : Record("element", 9, window[4] == "0" ? window[1] : window[4]);
                return element == null ? null : new AutomationElement(window, element);
            }
        }

        static string[] Record(string kind, int count, string handle) {
            return File.ReadAllLines(Environment.GetEnvironmentVariable("WINDOWS_DESKTOP")).Select(line => line.Split(new[] { ' ' }, count))
                .FirstOrDefault(fields => fields.Length == count && fields[0] == kind && (handle == null || fields[1] == handle));
        }

        internal AutomationElement Parent => element == null ? null : new AutomationElement(window, null);

        internal bool Flag(char flag) => element != null && element[5].IndexOf(flag) >= 0;

        public AutomationElementInformation Current => new AutomationElementInformation(this);

        public int[] GetRuntimeId() => element == null ? new[] { 42, int.Parse(window[1]) } : element[2].Split('.').Select(int.Parse).ToArray();

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject) {
            // The stub offers TextPattern for every element record and ValuePattern whenever the v
            // flag is set; UI Automation offers a pattern only when the element's provider
            // supports it.
            patternObject = element == null ? null : pattern == TextPattern.Pattern ? new TextPattern(this)
                : pattern == ValuePattern.Pattern && Flag('v') ? new ValuePattern(this) : (object)null;
            return patternObject != null;
        }

        /// <summary>
        /// Every property but IsPassword gives NotSupported here and ignoreDefaultValue is ignored;
        /// UI Automation returns the element's actual value.
        /// </summary>
        public object GetCurrentPropertyValue(AutomationProperty property, bool ignoreDefaultValue) => property == IsPasswordProperty ? Flag('p') : NotSupported;

        public static bool operator ==(AutomationElement left, AutomationElement right) {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : !ReferenceEquals(right, null) && left.GetRuntimeId().SequenceEqual(right.GetRuntimeId());
        }

        public static bool operator !=(AutomationElement left, AutomationElement right) => !(left == right);

        public override bool Equals(object obj) => this == obj as AutomationElement;

        public override int GetHashCode() => GetRuntimeId().Sum();

        public struct AutomationElementInformation {
            readonly AutomationElement owner;

            internal AutomationElementInformation(AutomationElement owner) {
                this.owner = owner;
            }

            public int ProcessId => int.Parse(owner.window[2]);

            public bool HasKeyboardFocus => owner.element != null;

            public bool IsPassword => owner.Flag('p');

            public ControlType ControlType {
                get {
                    switch (owner.element?[3]) {
                        case "edit": return ControlType.Edit;
                        case "document": return ControlType.Document;
                        case "text": return ControlType.Text;
                        default: return null;
                    }
                }
            }

            public string ClassName => owner.element == null ? owner.window[3] : owner.element[4] == "-" ? "" : owner.element[4];

            public int NativeWindowHandle => owner.element == null ? int.Parse(owner.window[1]) : owner.Flag('n') ? int.Parse(owner.element[1]) : 0;
        }
    }

    public sealed class TreeWalker {
        public static readonly TreeWalker RawViewWalker = new TreeWalker();

        TreeWalker() { }

        /// <summary>
        /// A top-level window's parent is null here, while UI Automation's raw view walker gives
        /// the desktop root element.
        /// </summary>
        public AutomationElement GetParent(AutomationElement element) => element.Parent;
    }

    public sealed class TextPattern {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        public static readonly AutomationTextAttribute IsHiddenAttribute = new AutomationTextAttribute(), IsReadOnlyAttribute = new AutomationTextAttribute();
        public static readonly object MixedAttributeValue = new object();
        readonly AutomationElement element;

        internal TextPattern(AutomationElement element) {
            this.element = element;
        }

        /// <summary>
        /// Always Single here; UI Automation reports what the provider supports, which can also be
        /// None or Multiple.
        /// </summary>
        public SupportedTextSelection SupportedTextSelection => SupportedTextSelection.Single;

        public TextPatternRange[] GetSelection() => new[] { new TextPatternRange(element) };
    }

    public sealed class ValuePattern {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        readonly AutomationElement element;

        internal ValuePattern(AutomationElement element) {
            this.element = element;
        }

        public ValuePatternInformation Current => new ValuePatternInformation(element.Flag('r'));

        public struct ValuePatternInformation {
            internal ValuePatternInformation(bool isReadOnly) {
                IsReadOnly = isReadOnly;
            }

            public bool IsReadOnly { get; }
        }
    }
}

namespace System.Windows.Automation.Text {
    /// <summary>
    /// A range of the element's text, in UTF-16 units: \n in the file is a line break and \\ a
    /// backslash. An endpoint moved past the other one takes it along.
    /// </summary>
    public sealed class TextPatternRange {
        readonly AutomationElement element;
        readonly string text;
        int start, end;

        internal TextPatternRange(AutomationElement element) {
            this.element = element;
            text = Regex.Replace(element.element[8], @"\\(.)", match => match.Groups[1].Value == "n" ? "\n" : match.Groups[1].Value);
            start = int.Parse(element.element[6]);
            end = int.Parse(element.element[7]);
        }

        int Get(TextPatternRangeEndpoint endpoint) => endpoint == TextPatternRangeEndpoint.Start ? start : end;

        void Set(TextPatternRangeEndpoint endpoint, int value) {
            if (endpoint == TextPatternRangeEndpoint.Start) {
                start = value;
                end = Math.Max(end, value);
            } else {
                end = value;
                start = Math.Min(start, value);
            }
        }

        public TextPatternRange Clone() => (TextPatternRange)MemberwiseClone();

        public void MoveEndpointByRange(TextPatternRangeEndpoint endpoint, TextPatternRange targetRange, TextPatternRangeEndpoint targetEndpoint) {
            Set(endpoint, targetRange.Get(targetEndpoint));
        }

        /// <summary>
        /// This moves by characters and returns the count actually moved.
        /// </summary>
        public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count) {
            // The unit argument is ignored here, while UI Automation moves by the unit asked for,
            // such as words or lines.
            int from = Get(endpoint);
            Set(endpoint, Math.Max(0, Math.Min(text.Length, from + count)));
            return Get(endpoint) - from;
        }

        public int CompareEndpoints(TextPatternRangeEndpoint endpoint, TextPatternRange targetRange, TextPatternRangeEndpoint targetEndpoint) {
            return Get(endpoint).CompareTo(targetRange.Get(targetEndpoint));
        }

        public object GetAttributeValue(AutomationTextAttribute attribute) {
            if (attribute == TextPattern.IsHiddenAttribute) return element.Flag('m') ? TextPattern.MixedAttributeValue : element.Flag('h');
            // Only these two attributes are answered; UI Automation answers many more text
            // attributes.
            return attribute == TextPattern.IsReadOnlyAttribute ? element.Flag('r') : AutomationElement.NotSupported;
        }

        public string GetText(int maxLength) => text.Substring(start, maxLength < 0 ? end - start : Math.Min(end - start, maxLength));
    }
}
