namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    public static string ToCamelCase(this string text) =>
        string.IsNullOrEmpty(text) ? text : char.ToLowerInvariant(text[0]) + text[1..];

    public static string ToPascalCase(this string text) =>
        string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text[1..];

    public static bool IsCaseInsensitiveEqualTo(this string? text, string? other) =>
        string.Equals(text, other, StringComparison.OrdinalIgnoreCase);

    public static bool EqualsIgnoringCase(this string? text, string? other) => text.IsCaseInsensitiveEqualTo(other);

    /// <summary>
    /// The type's attribute of that kind, or null.
    /// </summary>
    public static T? GetCustomAttribute<T>(this Type type, bool inherit) where T : Attribute =>
        (T?)Attribute.GetCustomAttribute(type, typeof(T), inherit);
}
