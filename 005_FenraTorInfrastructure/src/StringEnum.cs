// An enum value paired with its translated text, for combo boxes.
using System.Resources;

namespace FenraTor.Infrastructure
{
    /// <summary>
    /// The text is the resource "{EnumType}_{Member}" (e.g. "Categories_Men"), else the member name;
    /// a null value stands for "no value" and shows an empty text.
    /// </summary>
    public class StringEnum
    {
        public StringEnum(Enum value, ResourceManager resourceManager)
        {
            Value = value;
            Text = value == null
                ? string.Empty
                : resourceManager?.GetString($"{value.GetType().Name}_{value}") ?? value.ToString();
        }

        public Enum Value { get; }

        public string Text { get; }

        public override string ToString() => Text;
    }
}
