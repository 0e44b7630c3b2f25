/*
 * Loads the server preset list from embedded JSON resources once and keeps it in a static cache.
 * The local resource is used when it yields at least one preset. Otherwise the base resource is
 * used, and if both are absent an empty list is cached.
 */
using System.Reflection;
using System.Text.Json;
using BrinoRex.Identity.ServerProfile;

namespace BrinoRex.App;

/// <summary>
/// Loads server presets from embedded resources. Prefers server-presets.local.json
/// over server-presets.json.
/// </summary>
public static class ServerPresetLoader
{
    private static List<ServerPreset>? _cached;

    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "ServerPresetsConfig is a simple POCO safe for JSON deserialization")]
    public static IReadOnlyList<ServerPreset> Load()
    {
        // Once set, the cached list is returned even if it is empty, so the resources are read
        // only once.
        if (_cached is not null) return _cached;

        var assembly = typeof(ServerPresetLoader).Assembly;

        // Local overrides win if the file exists and is non-empty
        var localPresets = LoadFromResource(assembly, "BrinoRex.App.Resources.server-presets.local.json");
        if (localPresets is { Count: > 0 })
            return _cached = localPresets;

        return _cached = LoadFromResource(assembly, "BrinoRex.App.Resources.server-presets.json") ?? [];
    }

    private static List<ServerPreset>? LoadFromResource(Assembly assembly, string resourceName)
    {
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        var content = reader.ReadToEnd();
        var config = JsonSerializer.Deserialize<ServerPresetsConfig>(content);
        // Null JSON or a missing Presets property yields null, which sends Load to its next
        // fallback.
        return config?.Presets;
    }
}
