/*
 * Keeps each workflow's settings in one in-memory dictionary, which is read from the JSON file
 * once, when the store is built, and then shared by both methods under one lock. GetSettings
 * answers only from memory and gives AiWorkflowSettings.Default for an id that has no entry. Each
 * SetSettings call changes the entry and then writes the whole dictionary back to the file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BrinoRex.Core.IO;

namespace BrinoRex.Core.Services;

/// <summary>
/// Keeps each workflow's settings in <c>ai/workflow-settings.json</c> under the app data directory.
/// </summary>
public sealed class JsonAiWorkflowSettingsStore : IAiWorkflowSettingsStore
{
    /// <summary>
    /// The same options are used for reading and writing, so enums are stored as their names and
    /// properties in camelCase both ways. A file written by hand with numeric enum values is still
    /// read, because the string enum converter accepts integers by default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _filePath;
    private readonly object _gate = new();
    private readonly Dictionary<string, AiWorkflowSettings> _settings;

    /// <summary>Creates the store over the device's app data directory.</summary>
    public JsonAiWorkflowSettingsStore(IDeviceFeatures deviceFeatures)
    {
        _filePath = Path.Combine(deviceFeatures.AppDataDirectory, "ai", "workflow-settings.json");
        _settings = Load(_filePath);
    }

    /// <inheritdoc />
    public AiWorkflowSettings GetSettings(string workflowId)
    {
        lock (_gate)
        {
            return _settings.GetValueOrDefault(workflowId) ?? AiWorkflowSettings.Default;
        }
    }

    /// <inheritdoc />
    public void SetSettings(string workflowId, AiWorkflowSettings settings)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowId);
        ArgumentNullException.ThrowIfNull(settings);
        lock (_gate)
        {
            _settings[workflowId] = settings;
            // The full dictionary is written, not just the one entry, so the file always holds
            // every stored workflow. The write happens inside the lock, so two callers cannot
            // interleave their writes.
            AtomicFile.WriteAllText(_filePath, JsonSerializer.Serialize(_settings, JsonOptions));
        }
    }

    private static Dictionary<string, AiWorkflowSettings> Load(string filePath)
    {
        try
        {
            if (File.Exists(filePath)
                && JsonSerializer.Deserialize<Dictionary<string, AiWorkflowSettings>>(File.ReadAllText(filePath), JsonOptions) is { } stored)
            {
                // The dictionary the deserializer returns compares keys exactly. Copying it with
                // OrdinalIgnoreCase lets "Chat" and "chat" find the same entry, which matches the
                // resolver's case-insensitive lookup of workflow ids.
                return new Dictionary<string, AiWorkflowSettings>(stored, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (JsonException)
        {
            // An unreadable file starts over with every workflow in auto mode.
        }

        // Reached when the file is missing, when it holds the JSON literal null, or when it cannot
        // be parsed. In each case every workflow reads as Default.
        return new Dictionary<string, AiWorkflowSettings>(StringComparer.OrdinalIgnoreCase);
    }
}
