/*
 * Maps JSON field names onto records for a registered printer's identity and for an event print
 * setup, builds the rename request address for a device id, and checks an imported setup before it
 * is used. Both checks throw ArgumentException instead of returning a flag.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhotoBooth.Print;

public sealed record RegisteredPrinterMetadata(
    [property: JsonPropertyName("company_id")] long CompanyId,
    [property: JsonPropertyName("site_id")] long SiteId,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("device_name")] string DeviceName);

public static class PrinterManagement
{
    public const string RenameEndpoint = "https://rename-service.example/pilot/print-server-rename.php";

    public static Uri RenameUri(string deviceId)
    {
        // The id must be exactly 32 lowercase hex characters, so it can go into the query string
        // unescaped; uppercase or null ids are rejected.
        if (deviceId is null
            || deviceId.Length != 32
            || deviceId.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new ArgumentException("Invalid registered printer identity");
        return new Uri($"{RenameEndpoint}?device_id={deviceId}");
    }
}

public sealed record PrintSetup(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("config_name")] string ConfigName,
    [property: JsonPropertyName("output_spec")] string OutputSpec,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("label")] string Label)
{
    public void Validate()
    {
        if (Version != 1 || ConfigName is not ("Standard" or "Strip")
            || string.IsNullOrWhiteSpace(OutputSpec) || OutputSpec.Length > 128
            || !OutputSpec.All(c => char.IsLetterOrDigit(c) || "._-".Contains(c))
            || Width is < 1 or > 12000 || Height is < 1 or > 12000
            || (long)Width * Height > 40_000_000
            || string.IsNullOrWhiteSpace(Label) || Label.Length > 120)
            throw new ArgumentException("Invalid event print setup. Export it again from the event builder.");
    }
}
