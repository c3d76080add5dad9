/// <summary>
/// Stands for the numbers that the program keeps hidden. Their table is not part of these sources,
/// so an id gives itself.
/// </summary>
internal static class ConstantResolver
{
    public static int GetValue(int id) => id;
}
