/*
 * Reflection helpers on Type: one builds an assembly-qualified name without a version, and the
 * other tests whether a type is a dictionary.
 */
#nullable disable
using System.Collections;

namespace Melvolin.Core.Common.Extensions;

public static class TypeExtensions
{
    /// <summary>
    /// "Namespace.Type, Assembly": resolves with Type.GetType whatever the assembly's version.
    /// </summary>
    public static string AssemblyQualifiedNameWithNoVersion(this Type type) => $"{type.FullName}, {type.Assembly.GetName().Name}";

    /// <summary>
    /// True for a type that implements non-generic IDictionary or any closed IDictionary&lt;,&gt;.
    /// A type that implements only IReadOnlyDictionary gives false.
    /// </summary>
    public static bool IsDictionary(this Type type) =>
        typeof(IDictionary).IsAssignableFrom(type) ||
        type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
}
