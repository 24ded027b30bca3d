// Stand-in for nopCommerce (Nop.Data.Mapping): table and column names that differ from the entity names.
using System.Collections.Concurrent;
using System.Reflection;

namespace Nop.Data.Mapping;

/// <summary>Implemented by plugins to name their tables and columns</summary>
public partial interface INameCompatibility
{
    /// <summary>Table name of an entity type</summary>
    Dictionary<Type, string> TableNames { get; }

    /// <summary>Column name of an (entity type, property name)</summary>
    Dictionary<(Type, string), string> ColumnName { get; }
}

/// <summary>Finds the INameCompatibility implementations of the loaded assemblies</summary>
public static partial class NameCompatibilityManager
{
    private static readonly ConcurrentDictionary<Assembly, INameCompatibility[]> _byAssembly = new();

    private static IEnumerable<INameCompatibility> GetCompatibilities()
    {
        var stubsName = typeof(INameCompatibility).Assembly.GetName().Name;
        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => !assembly.IsDynamic)
            .SelectMany(assembly => _byAssembly.GetOrAdd(assembly, _ =>
            {
                if (assembly != typeof(INameCompatibility).Assembly && assembly.GetReferencedAssemblies().All(name => name.Name != stubsName))
                    return Array.Empty<INameCompatibility>();

                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    types = exception.Types.Where(type => type is not null).ToArray();
                }

                return types
                    .Where(type => type.IsClass && !type.IsAbstract && typeof(INameCompatibility).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) is not null)
                    .Select(type => (INameCompatibility)Activator.CreateInstance(type))
                    .ToArray();
            }));
    }

    /// <summary>Table name of the entity type; its type name when none is given</summary>
    public static string GetTableName(Type type)
    {
        foreach (var compatibility in GetCompatibilities())
            if (compatibility.TableNames.TryGetValue(type, out var name))
                return name;

        return type.Name;
    }

    /// <summary>Column name of the property; the property name when none is given</summary>
    public static string GetColumnName(Type type, string propertyName)
    {
        foreach (var compatibility in GetCompatibilities())
            if (compatibility.ColumnName.TryGetValue((type, propertyName), out var name))
                return name;

        return propertyName;
    }
}
