// Stands in for nopCommerce's Nop.Core.CommonHelper and Nop.Core.MimeTypes.
using System.ComponentModel;
using System.Text.Json;
using Nop.Core.Infrastructure;

namespace Nop.Core;

/// <summary>
/// Common helper
/// </summary>
public static class CommonHelper
{
    /// <summary>
    /// Gets or sets the default file provider (set by the host)
    /// </summary>
    public static INopFileProvider DefaultFileProvider { get; set; }

    /// <summary>
    /// Ensures that a string doesn't exceed the maximum allowed length
    /// </summary>
    public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
    {
        if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
            return str;

        var pLen = postfix?.Length ?? 0;
        var result = str[..Math.Max(0, maxLength - pLen)];

        return string.IsNullOrEmpty(postfix) ? result : result + postfix;
    }

    /// <summary>
    /// Converts a value to its stored text (invariant culture; collections as JSON)
    /// </summary>
    internal static string ToText(object value)
    {
        if (value is null or string)
            return (string)value;

        var converter = TypeDescriptor.GetConverter(value.GetType());

        return value is not System.Collections.IEnumerable && converter.CanConvertTo(typeof(string))
            ? converter.ConvertToInvariantString(value)
            : JsonSerializer.Serialize(value, value.GetType());
    }

    /// <summary>
    /// Converts stored text back to a value of the given type
    /// </summary>
    internal static object FromText(string text, Type type)
    {
        if (text is null || type == typeof(string))
            return text;

        var converter = TypeDescriptor.GetConverter(type);

        return !typeof(System.Collections.IEnumerable).IsAssignableFrom(type) && converter.CanConvertFrom(typeof(string))
            ? converter.ConvertFromInvariantString(text)
            : JsonSerializer.Deserialize(text, type);
    }
}

/// <summary>
/// Collection of MimeType Constants for using to avoid Typos
/// </summary>
public static class MimeTypes
{
    public const string TextPlain = "text/plain";
}
