/// <summary>
/// Supplies a fixed name: GetName always returns a single forward slash.
/// </summary>
internal class NameProvider()
{
    public string GetName() => "/";
}
