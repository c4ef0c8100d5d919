using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EtsReference.Format;

/// <summary>
/// How values read from ETS objects are rendered as text: simple properties
/// are read by reflection and written culture-invariantly.
/// </summary>
public static class ValueRendering
{
    /// <summary>A value of a type a manifest can carry: a primitive, a nullable one, a string, a decimal, a byte image, a GUID or an enum.</summary>
    public static bool IsSimple(Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        // Nullable types are unwrapped first, so int? counts as simple exactly like int.
        return underlying.IsPrimitive || underlying.IsEnum || underlying == typeof(string)
            || underlying == typeof(decimal) || underlying == typeof(byte[]) || underlying == typeof(Guid);
    }

    public static string? Render(object? value)
    {
        switch (value)
        {
            case null: return null;
            // bool is matched before IFormattable so it renders lower-case rather than "True".
            case bool b: return b ? "true" : "false";
            case byte[] bytes: return CanonicalJson.Hex(bytes);
            case string s: return s;
            // Enums are matched before IFormattable so they render their name.
            case Enum e: return e.ToString();
            // Numbers, decimals and GUIDs are formatted with the invariant culture, so the text is
            // the same on every machine.
            case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
            default: return value.ToString();
        }
    }

    /// <summary>The simple, readable values of an ETS object, ordered by name.</summary>
    public static List<ObservedValue> SimpleProperties(object? instance, bool includeNonPublic = false)
    {
        var result = new List<ObservedValue>();
        if (instance is null) return result;

        var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance
                  | (includeNonPublic ? System.Reflection.BindingFlags.NonPublic : 0);

        foreach (var property in instance.GetType().GetProperties(flags)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType))
            .GroupBy(p => p.Name, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(p => InheritanceDepth(p.DeclaringType)).First())
            .OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            string? rendered;
            try { rendered = Render(property.GetValue(instance, null)); }
            catch (System.Reflection.TargetInvocationException e) { rendered = "!" + (e.InnerException ?? e).GetType().FullName; }
            result.Add(new ObservedValue(property.Name, TypeName(property.PropertyType), rendered));
        }
        return result;
    }

    private static int InheritanceDepth(Type? type)
    {
        int depth = 0;
        for (var current = type; current is not null; current = current.BaseType) depth++;
        return depth;
    }

    /// <summary>The type name, without an assembly qualifier.</summary>
    public static string TypeName(Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type);
        // For example int? renders as "System.Int32?".
        if (underlying is not null) return (underlying.FullName ?? underlying.Name) + "?";
        return type.FullName ?? type.Name;
    }

    public static string? Find(IEnumerable<ObservedValue> values, string name) =>
        values.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.Ordinal))?.Value;
}
