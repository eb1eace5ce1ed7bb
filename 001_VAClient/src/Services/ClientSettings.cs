/*
 * Builds the client's settings from the shipped appsettings.json beside the executable, overlaid
 * by a per-user file in the application data folder. Save writes only the overlay file.
 */
namespace VAClient.Services;

using System.IO;
using System.Text.Json;

public sealed class ClientSettings
{
    private const string ShippedFileName = "appsettings.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string UserFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "VelraVio", "settings.json");

    public string ApiBaseUrl { get; init; } = "http://localhost:5199";
    public string AirlineName { get; init; } = "VelraVio";
    public bool StartMinimised { get; init; }

    public static ClientSettings Load()
    {
        // A missing or unreadable shipped file falls back to the property defaults.
        var shipped = Read<ClientSettings>(Path.Combine(AppContext.BaseDirectory, ShippedFileName)) ?? new ClientSettings();
        var overlay = Read<UserOverlay>(UserFilePath);
        if (overlay is null) return shipped;

        // A blank ApiBaseUrl or an absent StartMinimised in the overlay keeps the shipped value.
        // AirlineName always comes from the shipped file.
        return new ClientSettings
        {
            ApiBaseUrl = string.IsNullOrWhiteSpace(overlay.ApiBaseUrl) ? shipped.ApiBaseUrl : overlay.ApiBaseUrl,
            AirlineName = shipped.AirlineName,
            StartMinimised = overlay.StartMinimised ?? shipped.StartMinimised,
        };
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(UserFilePath)!);
        File.WriteAllText(UserFilePath, JsonSerializer.Serialize(new UserOverlay
        {
            ApiBaseUrl = ApiBaseUrl,
            StartMinimised = StartMinimised,
        }, Json));
    }

    /// <summary>
    /// Returns null for a missing file, bad JSON, denied access, an invalid path or JSON null, so
    /// Load can fall back.
    /// </summary>
    private static T? Read<T>(string path) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Nullable members let Load tell an omitted value from false.
    /// </summary>
    private sealed record UserOverlay
    {
        public string? ApiBaseUrl { get; init; }
        public bool? StartMinimised { get; init; }
    }
}
