using System;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// Checks of licensing entries; one check per method. No licence decision is made here.
/// </summary>
internal static class LicenseHelper
{
    /// <summary>
    /// Throws for a licensing entry whose key is empty or not in the form LicenseSpec.Parse reads.
    /// </summary>
    public static void EnsureValid(ClientSettingsLicensingDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto?.License))
        {
            throw new InvalidOperationException("The licensing entry has no key.");
        }

        try
        {
            LicenseSpec.Parse(dto.License);
        }
        catch (IndexOutOfRangeException ex)
        {
            throw new InvalidOperationException("The licensing entry's key is not in the stored form.", ex);
        }
    }

    /// <summary>
    /// Does what EnsureValid does for a stored entry; a missing entry passes.
    /// </summary>
    public static void Verify(ClientSettingsLicensingDto entry)
    {
        if (entry != null)
        {
            EnsureValid(entry);
        }
    }

    /// <summary>
    /// Throws when the deployment content is required and missing.
    /// </summary>
    public static void Validate(DeploymentFileDto content, bool required)
    {
        if (required && content == null)
        {
            throw new InvalidOperationException("No client setup file is stored.");
        }
    }

    /// <summary>
    /// Checks the content built for storing as Validate does for required content.
    /// </summary>
    public static void Prepare(DeploymentFileDto content) => Validate(content, true);
}
