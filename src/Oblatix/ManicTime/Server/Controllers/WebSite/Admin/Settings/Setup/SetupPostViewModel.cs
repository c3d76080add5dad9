using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>
/// The client setup form.
/// </summary>
public class SetupPostViewModel
{
    /// <summary>
    /// "custom" when the client's data folder is DataFolder.
    /// </summary>
    public string? DataFolderOption { get; set; }

    public string? DataFolder { get; set; }

    public string? ServerUrl { get; set; }

    public bool SendAsFollowingUser { get; set; }

    public string? ClientUsername { get; set; }

    public string? ClientPassword { get; set; }

    public bool UpdateClientPassword { get; set; }
}

[JsonConverter(typeof(StringEnumConverter))]
public enum ClientValidStatus
{
    Valid,
    Invalid,
    Locked
}
