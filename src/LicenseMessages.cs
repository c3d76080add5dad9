/// <summary>
/// Holds seven mutable static message strings that LicenseKeyProvider uses for read and write
/// warnings and log titles; the static constructor sets each one to string.Empty, so none starts
/// null.
/// </summary>
internal static class LicenseMessages
{
    public static string ReadErrorFormat;
    public static string LogTitle;
    public static string UnusedLabel;
    public static string LicenseFileLabel;
    public static string DefaultTitle;
    public static string WriteErrorFormat;
    public static string WriteErrorTitle;

    static LicenseMessages()
    {
        ReadErrorFormat = string.Empty;
        LogTitle = string.Empty;
        UnusedLabel = string.Empty;
        LicenseFileLabel = string.Empty;
        DefaultTitle = string.Empty;
        WriteErrorFormat = string.Empty;
        WriteErrorTitle = string.Empty;
    }
}
