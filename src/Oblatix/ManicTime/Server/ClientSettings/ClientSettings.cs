using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.ClientSettings;

/// <summary>
/// The global client settings, each entry under its own name.
/// </summary>
public class ClientSettings
{
    public ClientSettingsLicensingDto? Licensing { get; set; }
}

/// <summary>
/// A JSON object of settings whose entries are replaced one by one; entries it does not change carry over.
/// </summary>
public class DynamicSettings(string? json)
{
    private readonly JObject _values = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json);

    public DynamicSettings Update(string key, object? value)
    {
        _values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        return this;
    }

    public string Serialize() => _values.ToString(Formatting.None);
}
