namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The client setup file that the server hands out for the trackers.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsPathsDto? Paths { get; set; }

    public ClientSettingsServerDto? Server { get; set; }

    /// <summary>
    /// How the file's values stand against the client's own: "forbid" keeps the client from overriding them.
    /// </summary>
    public string? _override { get; set; }
}

public class ClientSettingsPathsDto
{
    public string? DataDir { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    public string? AccessToken { get; set; }
}
