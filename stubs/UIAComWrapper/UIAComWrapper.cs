// Stand-in for Windows UI Automation, which this machine has no desktop for: the desktop's windows
// and their element trees are read from the JSON file named by the UIA_DESKTOP setting, e.g.
// { "windows": { "4242": { "controlType": "Window", "children": [
//   { "controlType": "Tab", "children": [ { "controlType": "TabItem", "helpText": "C:\\a.afdesign", "isSelected": true } ] } ] } } }
using System.Text.Json;

namespace UIAComWrapper
{
    public sealed record ControlType(string Name)
    {
        public static readonly ControlType Tab = new("Tab");
        public static readonly ControlType TabItem = new("TabItem");
    }

    public enum TreeScope
    {
        Children,
        Descendants
    }

    public sealed class AutomationPattern
    {
    }

    public class SelectionItemPattern
    {
        public static readonly AutomationPattern Pattern = new();

        internal SelectionItemPattern(bool isSelected)
        {
            Current = new SelectionItemPatternInformation(isSelected);
        }

        public SelectionItemPatternInformation Current { get; }

        public record struct SelectionItemPatternInformation(bool IsSelected);
    }

    public class AutomationElement
    {
        private readonly ElementData _data;

        private AutomationElement(ElementData data)
        {
            _data = data;
            Current = new AutomationElementInformation(new ControlType(data.ControlType ?? ""), data.HelpText ?? "");
        }

        public AutomationElementInformation Current { get; }

        /// <summary>Reads the desktop file anew, so each call sees the desktop as it is now.</summary>
        public static AutomationElement FromHandle(nint hwnd)
        {
            string file = Environment.GetEnvironmentVariable("UIA_DESKTOP")
                ?? throw new InvalidOperationException("UIA_DESKTOP names no desktop file.");
            var desktop = JsonSerializer.Deserialize<DesktopData>(File.ReadAllText(file), JsonSerializerOptions.Web);
            if (desktop?.Windows == null || !desktop.Windows.TryGetValue(hwnd.ToString(), out var window))
            {
                throw new ArgumentException($"No window with handle {hwnd}.", nameof(hwnd));
            }
            return new AutomationElement(window);
        }

        /// <summary>The element's children, or all elements below it in depth-first order.</summary>
        public AutomationElement[] FindAll(TreeScope scope)
        {
            return (_data.Children ?? [])
                .Select(c => new AutomationElement(c))
                .SelectMany(e => scope == TreeScope.Children ? [e] : e.FindAll(TreeScope.Descendants).Prepend(e))
                .ToArray();
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = pattern == SelectionItemPattern.Pattern && _data.IsSelected != null
                ? new SelectionItemPattern(_data.IsSelected.Value)
                : null;
            return patternObject != null;
        }

        public record struct AutomationElementInformation(ControlType ControlType, string HelpText);
    }

    internal class DesktopData
    {
        public Dictionary<string, ElementData> Windows { get; set; }
    }

    internal class ElementData
    {
        public string ControlType { get; set; }
        public string HelpText { get; set; }
        public bool? IsSelected { get; set; }
        public List<ElementData> Children { get; set; }
    }
}
