using System.Text.Json;
using System.Text.Json.Serialization;
using BrinoRex.Core.IO;

namespace BrinoRex.Core.Services;

/// <summary>
/// Keeps the AI engine configuration in <c>ai/ai-config.json</c> under the app data directory and
/// the API keys in <see cref="ISecureStorage"/> (key <c>ai.apikey.{providerId}</c>). The JSON is
/// read when the service is made; the keys when <see cref="InitializeAsync"/> runs (the secure
/// storage may need the browser), or at once when the storage can be read without it.
/// </summary>
public sealed class PersistentAiConfigService : IAiConfigService
{
    private const string ApiKeyPrefix = "ai.apikey.";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly ISecureStorage _secureStorage;
    private readonly string _filePath;
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _apiKeys = new(StringComparer.Ordinal);
    private readonly ConfigFile _config;
    private Task? _initialization;

    /// <summary>Creates the service over the device's app data directory and secure storage.</summary>
    public PersistentAiConfigService(IDeviceFeatures deviceFeatures, ISecureStorage secureStorage)
        : this(deviceFeatures.AppDataDirectory, secureStorage, AiProviderCatalog.Providers)
    {
    }

    /// <summary>Creates the service over <paramref name="appDataDirectory"/> with the given engines.</summary>
    public PersistentAiConfigService(string appDataDirectory, ISecureStorage secureStorage, IReadOnlyList<AiProviderInfo> providers)
    {
        _secureStorage = secureStorage;
        AvailableProviders = providers;
        _filePath = Path.Combine(appDataDirectory, "ai", "ai-config.json");
        _config = Load(_filePath);

        // A storage that can be read without the browser is read at once, so the keys are there
        // for background work and the first render alike.
        if (secureStorage is ISecureStorageContextCapabilities { CanReadWithoutBrowserContext: true })
        {
            _ = InitializeAsync();
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<AiProviderInfo> AvailableProviders { get; }

    /// <inheritdoc />
    public string? DefaultProviderId
    {
        get
        {
            lock (_gate)
            {
                return FindProvider(_config.DefaultProviderId)?.Id ?? AvailableProviders.FirstOrDefault()?.Id;
            }
        }
    }

    /// <inheritdoc />
    public event Action? Changed;

    /// <summary>
    /// Loads the stored API keys from the secure storage; runs once, later calls wait for the
    /// first. Raises <see cref="Changed"/> when it is done.
    /// </summary>
    public Task InitializeAsync()
    {
        lock (_gate)
        {
            _initialization ??= LoadApiKeysAsync();
            return _initialization;
        }
    }

    /// <inheritdoc />
    public void SetDefaultProvider(string providerId)
        => Update(config => config.DefaultProviderId = FindProvider(providerId)?.Id ?? throw new ArgumentException($"Unknown AI provider '{providerId}'.", nameof(providerId)));

    /// <inheritdoc />
    public string? GetModel(string providerId) => Read(providerId, entry => entry.Model);

    /// <inheritdoc />
    public void SetModel(string providerId, string? model) => UpdateEntry(providerId, entry => entry.Model = Normalize(model));

    /// <inheritdoc />
    public string? GetEndpoint(string providerId) => Read(providerId, entry => entry.Endpoint);

    /// <inheritdoc />
    public void SetEndpoint(string providerId, string? endpoint) => UpdateEntry(providerId, entry => entry.Endpoint = Normalize(endpoint));

    /// <inheritdoc />
    public string? GetCommandPath(string providerId) => Read(providerId, entry => entry.CommandPath);

    /// <inheritdoc />
    public void SetCommandPath(string providerId, string? commandPath) => UpdateEntry(providerId, entry => entry.CommandPath = Normalize(commandPath));

    /// <inheritdoc />
    public string? GetWorkingDirectory(string providerId) => Read(providerId, entry => entry.WorkingDirectory);

    /// <inheritdoc />
    public void SetWorkingDirectory(string providerId, string? workingDirectory) => UpdateEntry(providerId, entry => entry.WorkingDirectory = Normalize(workingDirectory));

    /// <inheritdoc />
    public AiAgentPermissionMode GetPermissionMode(string providerId)
        => Read(providerId, entry => entry.PermissionMode) ?? AiAgentPermissionMode.ReadOnly;

    /// <inheritdoc />
    public void SetPermissionMode(string providerId, AiAgentPermissionMode mode) => UpdateEntry(providerId, entry => entry.PermissionMode = mode);

    /// <inheritdoc />
    public string? GetApiKey(string providerId)
    {
        lock (_gate)
        {
            return _apiKeys.GetValueOrDefault(providerId);
        }
    }

    /// <inheritdoc />
    public AiKeyOrigin GetApiKeyOrigin(string providerId)
    {
        lock (_gate)
        {
            if (!_apiKeys.ContainsKey(providerId))
            {
                return AiKeyOrigin.None;
            }

            return _config.Providers.GetValueOrDefault(providerId)?.ApiKeyOrigin ?? AiKeyOrigin.User;
        }
    }

    /// <inheritdoc />
    public Task SetApiKeyAsync(string providerId, string? apiKey) => StoreApiKeyAsync(providerId, apiKey, AiKeyOrigin.User);

    /// <summary>
    /// Stores an API key the data server handed out; it is used like the user's own but is never
    /// shown in full or copied.
    /// </summary>
    public Task SetServerProvidedApiKeyAsync(string providerId, string apiKey) => StoreApiKeyAsync(providerId, apiKey, AiKeyOrigin.ServerProvided);

    private async Task StoreApiKeyAsync(string providerId, string? apiKey, AiKeyOrigin origin)
    {
        string id = FindProvider(providerId)?.Id ?? throw new ArgumentException($"Unknown AI provider '{providerId}'.", nameof(providerId));
        string? key = Normalize(apiKey);
        if (key is null)
        {
            await _secureStorage.RemoveAsync(ApiKeyPrefix + id).ConfigureAwait(false);
        }
        else
        {
            await _secureStorage.SetAsync(ApiKeyPrefix + id, key).ConfigureAwait(false);
        }

        lock (_gate)
        {
            if (key is null)
            {
                _apiKeys.Remove(id);
            }
            else
            {
                _apiKeys[id] = key;
            }
        }

        UpdateEntry(id, entry => entry.ApiKeyOrigin = key is null ? null : origin);
    }

    private async Task LoadApiKeysAsync()
    {
        foreach (var provider in AvailableProviders.Where(provider => provider.HasApiKey))
        {
            string? key = await _secureStorage.GetAsync(ApiKeyPrefix + provider.Id).ConfigureAwait(false);
            lock (_gate)
            {
                if (!string.IsNullOrEmpty(key))
                {
                    _apiKeys.TryAdd(provider.Id, key);
                }
            }
        }

        Changed?.Invoke();
    }

    private T? Read<T>(string providerId, Func<ProviderEntry, T?> read)
    {
        lock (_gate)
        {
            return _config.Providers.TryGetValue(providerId, out var entry) ? read(entry) : default;
        }
    }

    private void UpdateEntry(string providerId, Action<ProviderEntry> update)
    {
        string id = FindProvider(providerId)?.Id ?? throw new ArgumentException($"Unknown AI provider '{providerId}'.", nameof(providerId));
        Update(config =>
        {
            if (!config.Providers.TryGetValue(id, out var entry))
            {
                entry = new ProviderEntry();
                config.Providers[id] = entry;
            }

            update(entry);
        });
    }

    private void Update(Action<ConfigFile> update)
    {
        lock (_gate)
        {
            update(_config);
            Save();
        }

        Changed?.Invoke();
    }

    private AiProviderInfo? FindProvider(string? providerId)
        => providerId is null ? null : AvailableProviders.FirstOrDefault(provider => string.Equals(provider.Id, providerId, StringComparison.OrdinalIgnoreCase));

    private void Save()
    {
        AtomicFile.WriteAllText(_filePath, JsonSerializer.Serialize(_config, JsonOptions));
    }

    private static ConfigFile Load(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                var config = JsonSerializer.Deserialize<ConfigFile>(File.ReadAllText(filePath), JsonOptions);
                if (config is not null)
                {
                    config.Providers = new Dictionary<string, ProviderEntry>(config.Providers, StringComparer.OrdinalIgnoreCase);
                    return config;
                }
            }
        }
        catch (JsonException)
        {
            // An unreadable file starts over with the defaults rather than stopping the program.
        }

        return new ConfigFile();
    }

    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private sealed class ConfigFile
    {
        public string? DefaultProviderId { get; set; }

        public Dictionary<string, ProviderEntry> Providers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class ProviderEntry
    {
        public string? Model { get; set; }

        public string? Endpoint { get; set; }

        public string? CommandPath { get; set; }

        public string? WorkingDirectory { get; set; }

        public AiAgentPermissionMode? PermissionMode { get; set; }

        public AiKeyOrigin? ApiKeyOrigin { get; set; }
    }
}
