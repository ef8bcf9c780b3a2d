// Stand-in for the host's shared plug-in library part that finds a value in a window through
// UI Automation: a path of rules, each matching one element below the element the previous rule found.
using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Common;

public class AutomationNodeRule(ControlType controlType, Func<AutomationElement, bool>? predicate)
{
    public ControlType ControlType { get; } = controlType;
    public Func<AutomationElement, bool>? Predicate { get; } = predicate;

    public bool IsMatch(AutomationElement element) =>
        element.Current.ControlType == ControlType && (Predicate == null || Predicate(element));
}

/// <summary>
/// With childrenOnly each rule looks among the direct children of the previous match, otherwise
/// among all of its descendants.
/// </summary>
public class AutomationPath(AutomationNodeRule[] rules, ILogger logger, bool childrenOnly)
{
    /// <summary>The help text of the element the last rule matches, or null when a rule matches none.</summary>
    public string? GetHelpTextValue(nint windowHandle)
    {
        try
        {
            AutomationElement? element = AutomationElement.FromHandle(windowHandle);
            foreach (var rule in rules)
            {
                element = element.FindAll(childrenOnly ? TreeScope.Children : TreeScope.Descendants).FirstOrDefault(rule.IsMatch);
                if (element == null)
                {
                    return null;
                }
            }
            return element.Current.HelpText;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Reading window {WindowHandle} through UI Automation failed", windowHandle);
            return null;
        }
    }
}
