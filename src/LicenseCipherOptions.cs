/// <summary>
/// How encrypted licence bytes are written as text.
/// </summary>
internal enum LicenseCipherOptions
{
    Base64,
    Hex
}
