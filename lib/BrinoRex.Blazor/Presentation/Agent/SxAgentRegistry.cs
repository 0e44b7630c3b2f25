using System.Reflection;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Registers page models whose [SxAgent*] attributes say what an agent may see and do.
/// </summary>
public static class SxAgentServiceCollectionExtensions
{
    /// <summary>Adds <typeparamref name="TModel"/> to the agent registry.</summary>
    public static IServiceCollection AddBrinoRexAgentPage<TModel>(this IServiceCollection services)
        where TModel : class
    {
        services.AddSingleton(new SxAgentPageRegistration(typeof(TModel)));
        services.TryAddSingleton<SxAgentRegistry>();
        return services;
    }
}

/// <summary>One page model added with AddBrinoRexAgentPage.</summary>
public sealed record SxAgentPageRegistration(Type ModelType);

/// <summary>
/// The agent objects of the registered pages, read from their attributes: each with its routes,
/// states and actions, and those of the models that name it their owner.
/// </summary>
public sealed class SxAgentRegistry
{
    public SxAgentRegistry(IEnumerable<SxAgentPageRegistration> registrations)
    {
        var pageTypes = registrations.Select(r => r.ModelType).Distinct().ToList();
        Objects = pageTypes.Select(type => Describe(type, pageTypes)).ToList();
    }

    /// <summary>Gets the registered agent objects, in registration order.</summary>
    public IReadOnlyList<SxAgentObjectDescriptor> Objects { get; }

    private static SxAgentObjectDescriptor Describe(Type type, IReadOnlyList<Type> pageTypes)
    {
        var owned = type.Assembly.GetTypes()
            .Where(t => t.GetCustomAttribute<SxAgentOwnerAttribute>()?.OwnerType == type && !pageTypes.Contains(t))
            .OrderBy(t => t.Name, StringComparer.Ordinal)
            .ToList();
        var members = new[] { type }.Concat(owned).ToList();
        var obj = type.GetCustomAttribute<SxAgentObjectAttribute>();

        return new SxAgentObjectDescriptor(
            obj?.Name ?? type.Name,
            obj?.Label ?? type.Name,
            obj?.Description,
            type,
            owned,
            type.GetCustomAttributes<SxAgentRouteAttribute>().Select(r => new SxAgentRouteDescriptor(r.Route, r.DisplayName)).ToList(),
            members.SelectMany(StatesOf).ToList(),
            members.SelectMany(ActionsOf).ToList());
    }

    private static IEnumerable<SxAgentStateDescriptor> StatesOf(Type type)
        => type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Select(p => (Property: p, Attribute: p.GetCustomAttribute<SxAgentStateAttribute>()))
            .Where(x => x.Attribute is not null)
            .Select(x => new SxAgentStateDescriptor(x.Attribute!.Name ?? x.Property.Name, x.Attribute.Description, x.Attribute.Domain, x.Property));

    private static IEnumerable<SxAgentActionDescriptor> ActionsOf(Type type)
        => type.GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Select(m => (Method: m, Attribute: m.GetCustomAttribute<SxAgentActionAttribute>()))
            .Where(x => x.Attribute is not null)
            .Select(x => new SxAgentActionDescriptor(
                x.Attribute!.Name ?? x.Method.Name,
                x.Attribute.Description,
                x.Attribute.Domain,
                x.Attribute.Risk,
                x.Attribute.ReadOnly,
                x.Method));
}

/// <summary>An agent object: a page model with what it exposes.</summary>
public sealed record SxAgentObjectDescriptor(
    string Name,
    string Label,
    string? Description,
    Type ModelType,
    IReadOnlyList<Type> OwnedTypes,
    IReadOnlyList<SxAgentRouteDescriptor> Routes,
    IReadOnlyList<SxAgentStateDescriptor> States,
    IReadOnlyList<SxAgentActionDescriptor> Actions);

/// <summary>A route an agent object lives at.</summary>
public sealed record SxAgentRouteDescriptor(string Route, string? DisplayName);

/// <summary>A state an agent can read; <see cref="Property"/> reads it off a live model.</summary>
public sealed record SxAgentStateDescriptor(string Name, string Description, string? Domain, PropertyInfo Property)
{
    /// <summary>Reads the state's current value from <paramref name="model"/> when it is of the declaring type.</summary>
    public bool TryReadValue(object model, out object? value)
    {
        value = null;
        if (!Property.DeclaringType!.IsInstanceOfType(model))
        {
            return false;
        }

        value = Property.GetValue(model);
        return true;
    }
}

/// <summary>An action an agent can invoke.</summary>
public sealed record SxAgentActionDescriptor(
    string Name,
    string Description,
    string? Domain,
    BrinoRexToolRiskLevel Risk,
    bool ReadOnly,
    MethodInfo Method);
