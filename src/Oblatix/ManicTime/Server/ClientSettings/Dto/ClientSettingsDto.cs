using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The client settings as stored: Global is the JSON of the global client settings.
/// </summary>
public record ClientSettingsDto
{
    public string? Global { get; init; }

    public ClientSettings? DeserializeGlobal() => string.IsNullOrEmpty(Global) ? null : JsonConvert.DeserializeObject<ClientSettings>(Global);
}

public class ClientSettingsLicensingDto
{
    public string? License { get; set; }
}
