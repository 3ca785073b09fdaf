using System.Text.Json;

namespace DorvoNix.LocalEngine;

/// <summary>
/// The helper's health as the status window and the tray show it.
/// </summary>
internal sealed record EngineHealth(bool Ok, string Status)
{
    public static EngineHealth Offline(string status) => new(false, status);

    /// <summary>
    /// Reads the helper's answer to GET /health. Only <c>"ok": true</c> counts as ready; malformed
    /// JSON throws.
    /// </summary>
    public static EngineHealth FromJson(string payload)
    {
        using var document = JsonDocument.Parse(payload);
        return document.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
            ? new EngineHealth(true, "Ready")
            : Offline("Needs attention");
    }
}
