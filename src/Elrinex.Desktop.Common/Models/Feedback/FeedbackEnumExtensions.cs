/*
 * Turns PositiveFeedbackType and NegativeFeedbackType values into display text taken from their
 * [Description] attribute, falling back to the member name. Each result is stored per value in a
 * static dictionary, so reflection runs once per value.
 */
using System.Reflection;
using System.ComponentModel;

namespace Elrinex.Desktop.Common.Models.Feedback;

public static class FeedbackEnumExtensions
{
    /// <summary>
    /// Keys are boxed enums, and enum equality includes the type, so equal numbers from the two
    /// enums never collide.
    /// </summary>
    private static readonly Dictionary<Enum, string> _descriptionCache = new();

    public static string GetDescription(this PositiveFeedbackType e)
    {
        return GetEnumDescription(e);
    }

    public static string GetDescription(this NegativeFeedbackType e)
    {
        return GetEnumDescription(e);
    }

    private static string GetEnumDescription(Enum e)
    {
        if (_descriptionCache.TryGetValue(e, out string? cachedDescription))
        {
            return cachedDescription;
        }

        // For a value with no named member, ToString gives the number, for example "99", so
        // GetField returns null and "99" is cached and returned.
        FieldInfo? fieldInfo = e.GetType().GetField(e.ToString());
        DescriptionAttribute? attribute = fieldInfo?.GetCustomAttribute<DescriptionAttribute>();
        
        string description = (attribute == null) ? e.ToString() : attribute.Description;
        _descriptionCache[e] = description;
        
        return description;
    }
}
