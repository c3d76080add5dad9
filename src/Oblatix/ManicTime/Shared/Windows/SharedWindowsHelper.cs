namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS name of the domain (or, outside a domain, of the machine) that accounts are named in.
    /// </summary>
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
