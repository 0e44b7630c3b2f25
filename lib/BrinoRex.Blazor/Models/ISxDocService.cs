using System.Globalization;
using System.Reflection;
using System.Text;
using BrinoRex.Blazor.Components;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Models;

/// <summary>The documentation of the library's components, as markdown.</summary>
public interface ISxDocService
{
    /// <summary>
    /// Gets the documentation of the component <paramref name="componentName"/> ("Button" or
    /// "SxButton"); a short note when there is no such component.
    /// </summary>
    string GetDoc(string componentName);
}

/// <summary>
/// <see cref="ISxDocService"/> that describes a component from its type: its parameters with their
/// types and default values, and the events it raises.
/// </summary>
public sealed class SxComponentDocService : ISxDocService
{
    private readonly IReadOnlyList<Assembly> _assemblies;

    /// <summary>Documents the components of this library.</summary>
    public SxComponentDocService()
        : this([typeof(SxComponentBase).Assembly])
    {
    }

    /// <summary>Documents the components of <paramref name="assemblies"/>.</summary>
    public SxComponentDocService(IEnumerable<Assembly> assemblies)
    {
        _assemblies = assemblies.Distinct().ToList();
    }

    /// <inheritdoc />
    public string GetDoc(string componentName)
    {
        Type? type = FindComponent(componentName);
        if (type is null)
        {
            return $"# {componentName}\n\nNo documentation is available for this component.\n";
        }

        var parameters = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.GetCustomAttribute<ParameterAttribute>() is { CaptureUnmatchedValues: false })
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .ToList();
        object? defaults = CreateDefaults(type);

        var doc = new StringBuilder();
        doc.Append("# ").Append(DisplayName(type)).Append("\n\n");
        doc.Append("`").Append(type.FullName?.Split('`')[0]).Append("`\n\n");
        List<PropertyInfo> values = parameters.Where(p => !IsEvent(p.PropertyType) && !IsFragment(p.PropertyType)).ToList();
        if (values.Count > 0)
        {
            doc.Append("## Parameters\n\n| Name | Type | Default |\n| --- | --- | --- |\n");
            foreach (PropertyInfo property in values)
            {
                doc.Append("| ").Append(property.Name)
                    .Append(" | `").Append(TypeName(property.PropertyType))
                    .Append("` | ").Append(DefaultOf(property, defaults)).Append(" |\n");
            }

            doc.Append('\n');
        }

        AppendList(doc, "Content", parameters.Where(p => IsFragment(p.PropertyType)));
        AppendList(doc, "Events", parameters.Where(p => IsEvent(p.PropertyType)));
        if (type.GetProperties().Any(p => p.GetCustomAttribute<ParameterAttribute>()?.CaptureUnmatchedValues == true))
        {
            doc.Append("Other attributes are passed to the root element.\n");
        }

        return doc.ToString();
    }

    private Type? FindComponent(string componentName)
    {
        string name = componentName?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            return null;
        }

        return _assemblies
            .SelectMany(SafeTypes)
            .Where(t => t.IsPublic && !t.IsAbstract && typeof(IComponent).IsAssignableFrom(t))
            .FirstOrDefault(t =>
            {
                string typeName = t.Name.Split('`')[0];
                return string.Equals(typeName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(typeName, "Sx" + name, StringComparison.OrdinalIgnoreCase);
            });
    }

    private static IEnumerable<Type> SafeTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.OfType<Type>();
        }
    }

    private static object? CreateDefaults(Type type)
    {
        if (type.ContainsGenericParameters || type.GetConstructor(Type.EmptyTypes) is null)
        {
            return null;
        }

        try
        {
            return Activator.CreateInstance(type);
        }
        catch (Exception ex) when (ex is TargetInvocationException or MemberAccessException or NotSupportedException)
        {
            return null;
        }
    }

    private static string DefaultOf(PropertyInfo property, object? defaults)
    {
        if (defaults is null || !property.CanRead)
        {
            return string.Empty;
        }

        object? value = property.GetValue(defaults);
        return value switch
        {
            null => "null",
            string text => $"\"{text}\"",
            bool flag => flag ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty,
        };
    }

    private static void AppendList(StringBuilder doc, string heading, IEnumerable<PropertyInfo> properties)
    {
        var list = properties.ToList();
        if (list.Count == 0)
        {
            return;
        }

        doc.Append("## ").Append(heading).Append("\n\n");
        foreach (PropertyInfo property in list)
        {
            doc.Append("- ").Append(property.Name).Append(" (`").Append(TypeName(property.PropertyType)).Append("`)\n");
        }

        doc.Append('\n');
    }

    private static bool IsEvent(Type type) => type == typeof(EventCallback)
        || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(EventCallback<>));

    private static bool IsFragment(Type type) => type == typeof(RenderFragment)
        || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(RenderFragment<>));

    private static string DisplayName(Type type) => type.IsGenericType
        ? $"{type.Name.Split('`')[0]}<{string.Join(", ", type.GetGenericArguments().Select(a => a.Name))}>"
        : type.Name;

    private static string TypeName(Type type)
    {
        Type? nullable = Nullable.GetUnderlyingType(type);
        if (nullable is not null)
        {
            return TypeName(nullable) + "?";
        }

        if (type.IsGenericType)
        {
            return $"{type.Name.Split('`')[0]}<{string.Join(", ", type.GetGenericArguments().Select(TypeName))}>";
        }

        return type == typeof(string) ? "string"
            : type == typeof(bool) ? "bool"
            : type == typeof(int) ? "int"
            : type == typeof(double) ? "double"
            : type == typeof(object) ? "object"
            : type.Name;
    }
}
