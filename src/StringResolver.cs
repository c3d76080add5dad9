using System.Globalization;

/// <summary>
/// Stands for the strings that the program keeps hidden. Their table is not part of these sources,
/// so an id resolves to its own digits.
/// </summary>
internal static class StringResolver
{
    public static string Resolve(int id) => id.ToString(CultureInfo.InvariantCulture);
}
