// Written for FenraTor from its callers: the localized validation messages of the edit view models. The field
// argument is the name of the calling Validate<Field> method (or the field itself); its label text is shown.
using System.Globalization;
using System.Resources;
using FenraTor.Dialog.Resources.I18N;

namespace FenraTor.Dialog.Validation;

public class ValidationMessages
{
    private static readonly ResourceManager Text = new(typeof(Strings));

    public string FieldIsRequired(string field) => Format("Validation_Field_Is_Required", "Field {0} is required.", Label(field));

    public string StringIsTooLong(int maxLength, string field) =>
        Format("Validation_String_Is_Too_Long", "Field {0} exceeds maximal length {1}.", Label(field), maxLength);

    public string BelowMinValue(int minValue, string field) => Format("Validation_Below_Min_Value", "Value should not be lower than {0}.", minValue, Label(field));

    public string AboveMaxValue(int maxValue, string field) => Format("Validation_Above_Max_Value", "Value should not be greater than {0}.", maxValue, Label(field));

    public string InvalidCharacter(char character, string field) => Format("Validation_Invalid_Char_Path", "Path contains invalid characters.", character, Label(field));

    public string FieldIsUnique(string field) => Format("Validaiton_Field_Is_Unique", "{0} must be unique.", Label(field));

    /// <summary>"ValidateShortName" gives the text of ShortNameLabel_Content, else "ShortName".</summary>
    internal static string Label(string field)
    {
        var name = field != null && field.StartsWith("Validate") && field.Length > 8 ? field.Substring(8) : field ?? "";
        var label = SafeGet(name + "Label_Content");
        return string.IsNullOrWhiteSpace(label) ? name : label.TrimEnd(':', ' ');
    }

    private static string Format(string key, string fallback, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, SafeGet(key) ?? fallback, args);

    private static string SafeGet(string key)
    {
        try
        {
            return Text.GetString(key);
        }
        catch (MissingManifestResourceException)
        {
            return null;
        }
    }
}
