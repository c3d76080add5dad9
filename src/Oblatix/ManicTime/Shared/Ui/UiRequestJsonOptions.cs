using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// The JSON options of UI requests and their answers: camel case, case-insensitive reading.
/// </summary>
public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static readonly JsonSerializerOptions DefaultNotIndented = new(JsonSerializerDefaults.Web);
}
