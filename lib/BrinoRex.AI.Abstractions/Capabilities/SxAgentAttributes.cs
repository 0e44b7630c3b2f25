using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Abstractions.Capabilities;

/// <summary>
/// Marks a class as an object an agent can see, under a label.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class SxAgentObjectAttribute : Attribute
{
    public SxAgentObjectAttribute(string label) => Label = label;

    public string Label { get; }

    /// <summary>Gets or sets the object's stable name; the type name when unset.</summary>
    public string? Name { get; set; }

    public string? Description { get; set; }
}

/// <summary>
/// Names the route at which an agent object lives.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class SxAgentRouteAttribute : Attribute
{
    public SxAgentRouteAttribute(string route) => Route = route;

    public string Route { get; }

    public string? DisplayName { get; set; }
}

/// <summary>
/// Marks a property whose current value an agent can read.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public sealed class SxAgentStateAttribute : Attribute
{
    public SxAgentStateAttribute(string description) => Description = description;

    public string Description { get; }

    public string? Name { get; set; }

    public string? Domain { get; set; }
}

/// <summary>
/// Marks a method an agent can invoke.
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = true)]
public sealed class SxAgentActionAttribute : Attribute
{
    public SxAgentActionAttribute(string description) => Description = description;

    public string Description { get; }

    public string? Name { get; set; }

    public string? Domain { get; set; }

    public BrinoRexToolRiskLevel Risk { get; set; } = BrinoRexToolRiskLevel.Low;

    public bool ReadOnly { get; set; }
}

/// <summary>
/// Places an agent object's states and actions under another (owning) object.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class SxAgentOwnerAttribute : Attribute
{
    public SxAgentOwnerAttribute(Type ownerType) => OwnerType = ownerType;

    public Type OwnerType { get; }
}
