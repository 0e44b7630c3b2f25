using System.Reflection;
using BrinoRex.Core.Sync;

namespace BrinoRex.Sync.Storage;

/// <summary>
/// One registered entity set: its CLR type, sync namespace, set name, direction and replicated fields.
/// </summary>
public sealed class SyncEntityRegistration
{
    internal SyncEntityRegistration(Type entityType, string syncNamespace)
    {
        var classAttribute = entityType.GetCustomAttribute<SyncableAttribute>()
            ?? throw new InvalidOperationException($"{entityType.Name} has no [Syncable(\"name\")] attribute.");
        EntityType = entityType;
        Namespace = syncNamespace;
        EntitySet = classAttribute.Name;
        Strategy = classAttribute.Strategy;
        Fields = entityType
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.CanWrite)
            .Select(property => (property, attribute: property.GetCustomAttribute<SyncableAttribute>()))
            .Where(pair => pair.attribute is not null)
            .Select(pair => new SyncFieldBinding(pair.attribute!.Name, pair.property))
            .ToArray();
    }

    /// <summary>Gets the entity's CLR type.</summary>
    public Type EntityType { get; }

    /// <summary>Gets the sync namespace the set belongs to.</summary>
    public string Namespace { get; }

    /// <summary>Gets the set's name.</summary>
    public string EntitySet { get; }

    /// <summary>Gets the direction changes of the set move in.</summary>
    public SyncStrategy Strategy { get; }

    /// <summary>Gets the replicated fields.</summary>
    public IReadOnlyList<SyncFieldBinding> Fields { get; }

    /// <summary>Gets the key ("namespace/set") the set is stored under.</summary>
    public string Key => CreateKey(Namespace, EntitySet);

    internal static string CreateKey(string syncNamespace, string entitySet) => syncNamespace + "/" + entitySet;
}

/// <summary>
/// One replicated property and its name on the wire.
/// </summary>
public sealed record SyncFieldBinding(string Name, PropertyInfo Property);

/// <summary>
/// The entity sets registered through <c>AddSyncableEntity&lt;T&gt;</c>.
/// </summary>
public sealed class SyncEntityRegistry
{
    private readonly List<SyncEntityRegistration> _registrations = new();
    private readonly object _gate = new();

    /// <summary>Gets every registered set.</summary>
    public IReadOnlyList<SyncEntityRegistration> Registrations
    {
        get
        {
            lock (_gate)
            {
                return _registrations.ToArray();
            }
        }
    }

    /// <summary>Registers <paramref name="entityType"/> under <paramref name="syncNamespace"/>; a repeat is ignored.</summary>
    public SyncEntityRegistration Register(Type entityType, string syncNamespace)
    {
        ArgumentNullException.ThrowIfNull(entityType);
        ArgumentException.ThrowIfNullOrWhiteSpace(syncNamespace);
        lock (_gate)
        {
            var existing = _registrations.FirstOrDefault(registration => registration.EntityType == entityType);
            if (existing is not null)
            {
                return existing;
            }

            var created = new SyncEntityRegistration(entityType, syncNamespace);
            _registrations.Add(created);
            return created;
        }
    }

    /// <summary>Finds the registration of <paramref name="entityType"/>, registering it under "default" when missing.</summary>
    public SyncEntityRegistration GetOrAdd(Type entityType) =>
        Find(entityType) ?? Register(entityType, "default");

    /// <summary>Finds the registration of <paramref name="entityType"/>.</summary>
    public SyncEntityRegistration? Find(Type entityType)
    {
        lock (_gate)
        {
            return _registrations.FirstOrDefault(registration => registration.EntityType == entityType);
        }
    }

    /// <summary>Finds a set by namespace and name.</summary>
    public SyncEntityRegistration? Find(string syncNamespace, string entitySet)
    {
        lock (_gate)
        {
            return _registrations.FirstOrDefault(registration =>
                string.Equals(registration.Namespace, syncNamespace, StringComparison.Ordinal) &&
                string.Equals(registration.EntitySet, entitySet, StringComparison.Ordinal));
        }
    }
}
