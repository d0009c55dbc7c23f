/*
 * The suffixes are peeled first: "?" is dropped and "[]" becomes a TypeScript array. A generic is
 * then split into its top-level arguments, each mapped recursively, and the namespace-free name is
 * looked up in fixed sets. Names found in no set pass through as their short name.
 */
namespace App.Local.Utilities;

/// <summary>
/// Maps a C# type name (as Roslyn displays it) to its TypeScript form. Task&lt;T&gt; and IAsyncEnumerable&lt;T&gt; keep their
/// wrapper (with T mapped) because CodeGenEngine strips it afterwards.
/// </summary>
public static class TypeScriptTypeMapper
{
    /// <summary>
    /// The sets compare ordinally, so the match is case-sensitive; both C# keywords and framework
    /// names are listed.
    /// </summary>
    private static readonly HashSet<string> StringTypes = new(StringComparer.Ordinal)
        { "string", "String", "char", "Char", "Guid", "DateTime", "DateTimeOffset", "DateOnly", "TimeOnly", "TimeSpan", "Uri" };

    private static readonly HashSet<string> NumberTypes = new(StringComparer.Ordinal)
        { "int", "uint", "long", "ulong", "short", "ushort", "byte", "sbyte", "float", "double", "decimal",
          "Int16", "Int32", "Int64", "UInt16", "UInt32", "UInt64", "Byte", "SByte", "Single", "Double", "Decimal" };

    private static readonly HashSet<string> ListTypes = new(StringComparer.Ordinal)
        { "List", "IList", "IEnumerable", "ICollection", "IReadOnlyList", "IReadOnlyCollection", "HashSet", "ISet", "Collection" };

    private static readonly HashSet<string> DictionaryTypes = new(StringComparer.Ordinal)
        { "Dictionary", "IDictionary", "IReadOnlyDictionary", "ConcurrentDictionary" };

    public static string MapCSharpTypeToTsType(string csType)
    {
        var type = (csType ?? string.Empty).Trim();
        if (type.Length == 0) return "any";

        // "int?" becomes "int" and then "number".
        if (type.EndsWith("?")) return MapCSharpTypeToTsType(type[..^1]);
        // byte[] is tested before the general array rule, so it maps to string rather than
        // number[].
        if (type == "byte[]") return "string";
        // "int[][]" recurses twice and gives "number[][]".
        if (type.EndsWith("[]")) return MapCSharpTypeToTsType(type[..^2]) + "[]";

        var open = type.IndexOf('<');
        // open > 0 is required, so a string beginning with '<' is not treated as a generic.
        if (open > 0 && type.EndsWith(">"))
        {
            var name = ShortName(type[..open]);
            // For "Dictionary<string, List<int>>", the split gives "string" and "List<int>", which
            // map to "string" and "number[]". The result is "Record<string, number[]>".
            var args = SplitGenericArguments(type[(open + 1)..^1]).Select(MapCSharpTypeToTsType).ToList();

            if (name is "Task" or "ValueTask" or "IAsyncEnumerable") return $"{name}<{args[0]}>";
            if (name == "Nullable") return args[0];
            if (ListTypes.Contains(name)) return $"{args[0]}[]";
            // A dictionary with other than two arguments falls through to the generic form below.
            if (DictionaryTypes.Contains(name) && args.Count == 2) return $"Record<{args[0]}, {args[1]}>";
            // Unknown generics keep their short name with mapped arguments: "Foo.Bar<int>" becomes
            // "Bar<number>".
            return $"{name}<{string.Join(", ", args)}>";
        }

        // The namespace is removed before the lookups: "System.Guid" becomes "Guid", which maps to
        // "string".
        var shortName = ShortName(type);
        if (StringTypes.Contains(shortName)) return "string";
        if (NumberTypes.Contains(shortName)) return "number";
        if (shortName is "bool" or "Boolean") return "boolean";
        if (shortName is "object" or "Object" or "dynamic" or "JsonElement" or "JsonNode") return "any";
        return shortName;
    }

    private static string ShortName(string name)
    {
        var dot = name.LastIndexOf('.');
        return dot >= 0 ? name[(dot + 1)..] : name;
    }

    /// <summary>
    /// Only commas at depth zero split. For "int, Dictionary&lt;string, int&gt;", the comma inside
    /// the angle brackets is skipped, giving "int" and "Dictionary&lt;string, int&gt;".
    /// </summary>
    private static List<string> SplitGenericArguments(string args)
    {
        var result = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == '<') depth++;
            else if (args[i] == '>') depth--;
            else if (args[i] == ',' && depth == 0)
            {
                result.Add(args[start..i].Trim());
                start = i + 1;
            }
        }
        // The last argument has no trailing comma, so it is added after the loop. An empty
        // argument list yields one empty entry, which maps to "any".
        result.Add(args[start..].Trim());
        return result;
    }
}
