using System.ComponentModel;
using System.Reflection;

namespace Elrinex.Desktop.Common.Extensions;

public static class EnumExtensions
{
    /// <summary>
    /// The text of the member's <see cref="DescriptionAttribute"/>, or the member's name when it has none.
    /// </summary>
    public static string GetDescription(this Enum value)
    {
        var name = value.ToString();
        // A combined flags value or an undefined number has no field of that name, so its ToString
        // text is returned as is.
        var attribute = value.GetType().GetField(name)?.GetCustomAttribute<DescriptionAttribute>();
        return attribute?.Description ?? name;
    }
}
