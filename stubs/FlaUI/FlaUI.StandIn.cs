// Stand-in for the FlaUI UI Automation library (FlaUI.Core + FlaUI.UIA3), used only when not
// building on Windows. It offers just the API AlvaRel.Automatizer calls. There is no real UI:
// each *.json file in the folder named by the FLAUI_STANDIN_DESKTOP environment variable (read
// at call time) is one top-level window; a missing variable/folder means an empty desktop.
// Window file format (property names are read case-insensitively):
//   { "ProcessId": 1234, "Name": "Setup", "Controls": [
//       { "ControlType": "Button", "Name": "Next", "AutomationId": "1", "IsEnabled": true,
//         "IsChecked": null, "InvokeCount": 0 }, ... ] }
// ControlType is a FlaUI.Core.Definitions.ControlType name. Setting RadioButton/CheckBox.IsChecked
// and Button.Invoke() (InvokeCount + 1) write back to the window's file immediately: the file is
// re-read, the control at that index is updated, and the file is replaced atomically. A failed
// write throws (IOException / JsonException / InvalidOperationException) to the caller.
using System.Text.Json;
using System.Text.Json.Nodes;
using FlaUI.Core.Conditions;
using FlaUI.Core.Definitions;

namespace FlaUI.Core.Definitions
{
    public enum ControlType { Window, Button, CheckBox, RadioButton }
}

namespace FlaUI.Core.Conditions
{
    public sealed class ConditionBase
    {
        internal readonly Func<AutomationElements.AutomationElement, bool> Matches;
        internal ConditionBase(Func<AutomationElements.AutomationElement, bool> matches) => Matches = matches;
    }

    public sealed class ConditionFactory
    {
        internal ConditionFactory() { }
        public ConditionBase ByProcessId(int processId) => new(e => e.ProcessId == processId);
        public ConditionBase ByControlType(ControlType controlType) => new(e => e.Type == controlType);
    }
}

namespace FlaUI.Core.AutomationElements
{
    internal sealed class ControlData
    {
        public string? ControlType { get; set; }
        public string? Name { get; set; }
        public string? AutomationId { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool? IsChecked { get; set; }
        public int InvokeCount { get; set; }
    }

    internal sealed class WindowData
    {
        public int ProcessId { get; set; }
        public string? Name { get; set; }
        public List<ControlData>? Controls { get; set; }
    }

    public sealed class AutomationProperty<T>
    {
        private readonly T _value;
        internal AutomationProperty(T value) => _value = value;
        public T ValueOrDefault => _value;
    }

    public sealed class AutomationElementProperties
    {
        internal AutomationElementProperties() { }
        // The stand-in has no real windows, so there is never a native handle.
        public AutomationProperty<IntPtr> NativeWindowHandle { get; } = new(IntPtr.Zero);
    }

    public class AutomationElement
    {
        private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
        private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

        internal readonly string? FilePath;   // null: the desktop
        internal readonly int Index;          // -1: the window itself; >= 0: control index in the file
        internal readonly WindowData? Window;
        internal readonly ControlData? Control;
        internal readonly ControlType? Type;  // null for the desktop (and unknown control types)

        internal AutomationElement(string? filePath, int index, WindowData? window, ControlData? control)
        {
            FilePath = filePath; Index = index; Window = window; Control = control;
            if (window == null) Type = null;
            else if (control == null) Type = ControlType.Window;
            else Type = Enum.TryParse<ControlType>(control.ControlType, true, out var t) ? t : null;
        }

        internal AutomationElement(AutomationElement other)
            : this(other.FilePath, other.Index, other.Window, other.Control) { }

        internal int? ProcessId => Window?.ProcessId;

        public AutomationElementProperties Properties { get; } = new();
        public string AutomationId => Control?.AutomationId ?? "";
        public string Name => (Control != null ? Control.Name : Window?.Name) ?? "";
        public bool IsEnabled => Control?.IsEnabled ?? true;

        public AutomationElement[] FindAllChildren(Func<ConditionFactory, ConditionBase> conditionFunc)
            => Filter(Window == null ? LoadWindows() : Control == null ? ControlsOf(this) : [], conditionFunc);

        public AutomationElement[] FindAllDescendants(Func<ConditionFactory, ConditionBase> conditionFunc)
        {
            IEnumerable<AutomationElement> all =
                Window == null ? LoadWindows().SelectMany(w => ControlsOf(w).Prepend(w))
                : Control == null ? ControlsOf(this) : [];
            return Filter(all, conditionFunc);
        }

        private static AutomationElement[] Filter(IEnumerable<AutomationElement> elements,
                                                  Func<ConditionFactory, ConditionBase> conditionFunc)
        {
            var condition = conditionFunc(new ConditionFactory());
            return elements.Where(condition.Matches).ToArray();
        }

        private static IEnumerable<AutomationElement> ControlsOf(AutomationElement window)
            => (window.Window!.Controls ?? []).Select((c, i) => new AutomationElement(window.FilePath, i, window.Window, c));

        private static List<AutomationElement> LoadWindows()
        {
            var result = new List<AutomationElement>();
            var dir = Environment.GetEnvironmentVariable("FLAUI_STANDIN_DESKTOP");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return result;
            string[] files;
            try { files = Directory.GetFiles(dir, "*.json"); } catch (IOException) { return result; }
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var file in files)
            {
                try
                {
                    var data = JsonSerializer.Deserialize<WindowData>(File.ReadAllText(file), ReadOptions);
                    if (data != null) result.Add(new AutomationElement(file, -1, data, null));
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
                {
                    // Window closed or file mid-write: skip it this time.
                }
            }
            return result;
        }

        /// <summary>Re-reads the window file, applies <paramref name="update"/> to this control, writes it back.</summary>
        internal void WriteBack(Action<JsonObject> update)
        {
            if (FilePath == null || Index < 0) throw new InvalidOperationException("Only controls can be changed.");
            var root = JsonNode.Parse(File.ReadAllText(FilePath), NodeOptions)?.AsObject()
                       ?? throw new JsonException($"Empty window file {FilePath}");
            var controls = root["Controls"]?.AsArray();
            if (controls == null || Index >= controls.Count || controls[Index] is not JsonObject control)
                throw new InvalidOperationException($"Control {Index} no longer exists in {FilePath}");
            update(control);
            var tmp = FilePath + "." + Environment.ProcessId + ".tmp"; // not *.json, so never listed
            File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }
    }

    public class RadioButton : AutomationElement
    {
        internal RadioButton(AutomationElement e) : base(e) { }
        public bool IsChecked
        {
            get => Control?.IsChecked ?? false;
            set { WriteBack(c => c["IsChecked"] = value); if (Control != null) Control.IsChecked = value; }
        }
    }

    public class CheckBox : AutomationElement
    {
        internal CheckBox(AutomationElement e) : base(e) { }
        public bool? IsChecked
        {
            get => Control?.IsChecked;
            set { WriteBack(c => c["IsChecked"] = value); if (Control != null) Control.IsChecked = value; }
        }
    }

    public class Button : AutomationElement
    {
        internal Button(AutomationElement e) : base(e) { }
        public void Invoke()
        {
            int count = 0;
            WriteBack(c => { count = (c["InvokeCount"]?.GetValue<int>() ?? 0) + 1; c["InvokeCount"] = count; });
            if (Control != null) Control.InvokeCount = count;
        }
    }

    public static class AutomationElementConversionExtensions
    {
        public static RadioButton AsRadioButton(this AutomationElement element) => new(element);
        public static CheckBox AsCheckBox(this AutomationElement element) => new(element);
        public static Button AsButton(this AutomationElement element) => new(element);
    }
}

namespace FlaUI.UIA3
{
    using FlaUI.Core.AutomationElements;

    public sealed class UIA3Automation : IDisposable
    {
        public AutomationElement GetDesktop() => new(null, -1, null, null);
        public void Dispose() { }
    }
}
