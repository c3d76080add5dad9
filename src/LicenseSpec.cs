/*
 * Models a stored license string as a kind plus a trimmed name and value. Parse and BuildKey
 * convert between the string and the record, and a fixed sentinel string stands for the None kind.
 */
using System;

internal record LicenseSpec(LicenseType Kind, string Name, string Value) 
{
    public static readonly LicenseSpec Empty = new(LicenseType.None, null, null);

    /// <summary>
    /// Re-declaring the positional property trims surrounding whitespace during construction.
    /// </summary>
    public string Name { get; } = Name?.Trim();

    public string Value { get; } = Value?.Trim();

    public static LicenseSpec CreateLicensed(string name, string value) => new(LicenseType.UsualLicense, name, value);

    public string BuildKey()
    {
        if (Kind == LicenseType.None)
        {
            return "emptyHacked";
        }

        if (Kind == LicenseType.UsualLicense)
        {
            if (!string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(Value))
            {
                return Name + ":" + Value;
            }
        }

        // A usual license with a missing name or value builds this empty key, which Parse reads
        // back as no license.
        return string.Empty;
    }

    public static LicenseSpec Parse(string src)
    {
        if (string.IsNullOrWhiteSpace(src))
        {
            return null;
        }

        if (src == "emptyHacked")
        {
            return new LicenseSpec(LicenseType.None, null, null);
        }

        var str = src.Split(":", StringSplitOptions.None);
        return new LicenseSpec(LicenseType.UsualLicense, str[0], str[1]);
    }
}
