using System.Reflection;
using System.Text.Json;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services.Diagnostics;

/// <summary>
/// <see cref="IAutomationService"/> over <see cref="SxAgentRegistry"/>: an action runs on the live model
/// of its page (<see cref="SxModelCache.LiveModels"/> of this session), so the page must be shown.
/// Action ids are "{object}.{action}"; a bare action name works when it is unique.
/// </summary>
public sealed class AgentAutomationService : IAutomationService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly SxAgentRegistry? _registry;
    private readonly SxModelCache _models;
    private readonly List<AutomationRecordedStep> _recording = [];
    private readonly object _gate = new();

    public AgentAutomationService(SxModelCache models, SxAgentRegistry? registry = null)
    {
        _models = models;
        _registry = registry;
    }

    /// <inheritdoc />
    public bool IsRecording { get; private set; }

    /// <inheritdoc />
    public IReadOnlyList<AutomationActionInfo> GetActions() =>
        Actions().Select(item => new AutomationActionInfo(
            item.Object.Name + "." + item.Action.Name,
            item.Action.Name,
            item.Action.Description,
            item.Object.Name,
            item.Action.Domain,
            item.Action.ReadOnly)).ToList();

    /// <inheritdoc />
    public void StartRecording()
    {
        lock (_gate)
        {
            _recording.Clear();
            IsRecording = true;
        }
    }

    /// <inheritdoc />
    public void StopRecording() => IsRecording = false;

    /// <inheritdoc />
    public IReadOnlyList<AutomationRecordedStep> GetRecording()
    {
        lock (_gate)
        {
            return _recording.ToList();
        }
    }

    /// <inheritdoc />
    public async Task<object?> InvokeAsync(string actionId, Dictionary<string, object?>? arguments, CancellationToken cancellationToken = default)
    {
        string? error = null;
        var (obj, action) = Find(Actions(), actionId, item => item.Object.Name, item => item.Action.Name, "action");
        try
        {
            var model = LiveModelFor(action.Method.DeclaringType!, obj.Name);
            object?[] values = BindArguments(action.Method, arguments, cancellationToken);
            object? result = action.Method.Invoke(model, values);
            return await UnwrapAsync(result).ConfigureAwait(false);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            error = ex.InnerException.Message;
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            throw;
        }
        finally
        {
            Record(obj.Name + "." + action.Name, arguments, error);
        }
    }

    /// <inheritdoc />
    public bool TryReadState(string stateId, out object? value)
    {
        value = null;
        var states = (_registry?.Objects ?? []).SelectMany(o => o.States.Select(s => (Object: o, State: s))).ToList();
        var match = states.Where(item => IdMatches(stateId, item.Object.Name, item.State.Name)).ToList();
        if (match.Count != 1)
        {
            return false;
        }

        var (obj, state) = match[0];
        var model = _models.LiveModels.FirstOrDefault(live => state.Property.DeclaringType!.IsInstanceOfType(live));
        return model is not null && state.TryReadValue(model, out value);
    }

    private IEnumerable<(SxAgentObjectDescriptor Object, SxAgentActionDescriptor Action)> Actions() =>
        (_registry?.Objects ?? []).SelectMany(o => o.Actions.Select(a => (o, a)));

    private static T Find<T>(IEnumerable<T> items, string id, Func<T, string> objectName, Func<T, string> name, string kind)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        var matches = items.Where(item => IdMatches(id, objectName(item), name(item))).ToList();
        return matches.Count switch
        {
            1 => matches[0],
            0 => throw new KeyNotFoundException($"No registered {kind} '{id}'."),
            _ => throw new InvalidOperationException($"'{id}' names more than one {kind}; use 'object.{kind}'.")
        };
    }

    private static bool IdMatches(string id, string objectName, string name)
    {
        id = id.Trim();
        return string.Equals(id, objectName + "." + name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(id, name, StringComparison.OrdinalIgnoreCase);
    }

    private SxComponentModel LiveModelFor(Type declaringType, string objectName) =>
        _models.LiveModels.FirstOrDefault(declaringType.IsInstanceOfType)
        ?? throw new InvalidOperationException($"'{objectName}' is not open: show its page before invoking its actions.");

    private static object?[] BindArguments(MethodInfo method, Dictionary<string, object?>? arguments, CancellationToken cancellationToken)
    {
        var given = new Dictionary<string, object?>(arguments ?? [], StringComparer.OrdinalIgnoreCase);
        var parameters = method.GetParameters();
        var values = new object?[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            if (parameter.ParameterType == typeof(CancellationToken))
            {
                values[i] = cancellationToken;
            }
            else if (given.TryGetValue(parameter.Name!, out var raw))
            {
                values[i] = Convert(raw, parameter.ParameterType, parameter.Name!);
                given.Remove(parameter.Name!);
            }
            else if (parameter.HasDefaultValue)
            {
                values[i] = parameter.DefaultValue;
            }
            else
            {
                throw new ArgumentException($"Missing argument '{parameter.Name}'.", parameter.Name);
            }
        }

        if (given.Count > 0)
        {
            throw new ArgumentException($"Unknown argument '{given.Keys.First()}'.");
        }

        return values;
    }

    private static object? Convert(object? raw, Type type, string name)
    {
        try
        {
            return raw switch
            {
                null => null,
                JsonElement element => element.Deserialize(type, JsonOptions),
                _ when type.IsInstanceOfType(raw) => raw,
                _ => JsonSerializer.SerializeToElement(raw, JsonOptions).Deserialize(type, JsonOptions)
            };
        }
        catch (JsonException ex)
        {
            throw new ArgumentException($"Argument '{name}' is not a {type.Name}: {ex.Message}", name, ex);
        }
    }

    private static async Task<object?> UnwrapAsync(object? result)
    {
        switch (result)
        {
            case Task task:
                await task.ConfigureAwait(false);
                var property = task.GetType().GetProperty("Result");
                return property is not null && task.GetType().IsGenericType && property.PropertyType.Name != "VoidTaskResult"
                    ? property.GetValue(task)
                    : null;
            case ValueTask valueTask:
                await valueTask.ConfigureAwait(false);
                return null;
            default:
                if (result?.GetType() is { IsGenericType: true } type && type.GetGenericTypeDefinition() == typeof(ValueTask<>))
                {
                    var asTask = (Task)type.GetMethod(nameof(ValueTask<int>.AsTask))!.Invoke(result, null)!;
                    return await UnwrapAsync(asTask).ConfigureAwait(false);
                }

                return result;
        }
    }

    private void Record(string actionId, Dictionary<string, object?>? arguments, string? error)
    {
        lock (_gate)
        {
            if (IsRecording)
            {
                string? json = arguments is null ? null : JsonSerializer.Serialize(arguments, JsonOptions);
                _recording.Add(new AutomationRecordedStep(DateTimeOffset.UtcNow, actionId, json, error is null, error));
            }
        }
    }
}
