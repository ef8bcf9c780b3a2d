/*
 * A WPF validation rule that fails with "Value must be filled" when the value's string form is
 * empty; any other value passes.
 */
using System.Globalization;
using System.Windows.Controls;
using ValidationResult = System.Windows.Controls.ValidationResult;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class RequiredValidationRule : ValidationRule
{
    public override ValidationResult Validate(object? value, CultureInfo cultureInfo)
    {
        var result = new ValidationResult(true, null);

        // Null becomes an empty string, so the length check below rejects it rather than
        // dereferencing null.
        if (value is null)
            value = string.Empty;

        if (value.ToString()!.Length <= 0)
            result = new ValidationResult(false, "Value must be filled");

        return result;
    }
}
