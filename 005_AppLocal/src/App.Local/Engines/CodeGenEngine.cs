using System.Text;
using System.Text.RegularExpressions;
using Contracts.Domain.Logic.CSharp;
using App.Local.Utilities;
using App.Local.Accessors;

namespace App.Local.Engines;

/// <summary>
/// Code generation engine, responsible for:
///  - Converting enums from CSharpFile to a single TS file
///  - Converting DTO classes to a single TS file
///  - Converting Managers (with IManagerService) to TS managers
/// </summary>
public class CodeGenEngine
{
    private readonly FileSystemAccessor _fs;

    public CodeGenEngine(FileSystemAccessor fs)
    {
        _fs = fs;
    }

    /// <summary>
    /// Converts enums in the domain files into a single TS string (Enums.ts).
    /// </summary>
    public string BuildEnumsFile(IEnumerable<CSharpFile> domainFiles)
    {
        // Enums are appended in file order without deduplication. The same enum name in two files
        // gives two TS declarations.
        var sb = new StringBuilder();

        foreach (var file in domainFiles)
        {
            foreach (var e in file.Enums)
            {
                sb.AppendLine(ConvertEnumToTs(e));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Converts DTO files into a single TS string.
    /// </summary>
    public string BuildDtosFile(
        IEnumerable<CSharpFile> dtoFiles,
        HashSet<string> knownEnumNames)
    {
        var sb = new StringBuilder();

        const string enumsModuleName = "Enums";

        // Names are sorted ordinally so the import line is stable. For example, {"Status","Kind"}
        // gives import { Kind, Status } from "./Enums";.
        if (knownEnumNames.Any())
        {
            var namesArray = knownEnumNames
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();

            sb.AppendLine($"import {{ {string.Join(", ", namesArray)} }} from \"./{enumsModuleName}\";");
            sb.AppendLine();
        }

        foreach (var file in dtoFiles)
        {
            foreach (var cls in file.Classes)
            {
                // Only public classes become interfaces.
                if (cls.Accessibility == AccessibilityEnum.Public)
                {
                    sb.AppendLine(ConvertClassToTsInterface(cls, knownEnumNames));
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Converts managers in the serviceFiles into TS code.
    /// Only public, non-abstract managers whose class implements IManagerService are returned.
    /// </summary>
    public List<(string fileName, string content)> BuildManagers(IEnumerable<CSharpFile> serviceFiles, string serviceName)
    {
        var results = new List<(string, string)>();

        foreach (var file in serviceFiles)
        {
            foreach (var cls in file.Classes)
            {
                // The "Manager" suffix test ignores case. The output file is named after the
                // class, e.g. "FooManager.ts".
                if (cls.Name.EndsWith("Manager", StringComparison.OrdinalIgnoreCase) &&
                    cls.Accessibility == AccessibilityEnum.Public &&
                    !cls.IsAbstract &&
                    cls.ImplementsIManagerService
                   )
                {
                    var tsContent = ConvertManagerToTs(serviceName, cls);
                    results.Add((cls.Name + ".ts", tsContent));
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Converts the class without the suffix, accessibility, abstract or IManagerService checks
    /// that BuildManagers applies.
    /// </summary>
    public string BuildManagerForClass(CSharpClass cls, string serviceName)
    {
        return ConvertManagerToTs(serviceName, cls);
    }

    // ------------------------------------------------------------------------
    //                      PRIVATE CONVERSIONS
    // ------------------------------------------------------------------------

    /// <summary>
    ///   Converts a C# enum to a TS enum. E.g.:
    ///
    ///   public enum FooType { Bar, Baz }
    /// =>
    ///   export enum FooType {
    ///     Bar = "Bar",
    ///     Baz = "Baz",
    ///   }
    /// </summary>
    private string ConvertEnumToTs(CSharpEnum e)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"export enum {e.Name} {{");
        foreach (var member in e.Members)
        {
            sb.AppendLine($"  {member} = \"{member}\",");
        }
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    ///   Converts a DTO class to a TS interface, keeping known enum types as they are.
    /// </summary>
    private string ConvertClassToTsInterface(CSharpClass cls, HashSet<string> enumNames)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"export interface {cls.Name} {{");

        foreach (var prop in cls.Properties)
        {
            string tsType = TypeScriptTypeMapper.MapCSharpTypeToTsType(prop.Type);

            // A known enum name replaces the mapper's result. The match is on the exact C# type
            // text, so the spelling must equal the enum name.
            if (enumNames.Contains(prop.Type))
            {
                tsType = prop.Type;
            }

            sb.AppendLine($"  {prop.Name}: {tsType};");
        }

        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// Converts a C# Manager class to TS code, e.g.:
    /// 
    /// FooManager => const fooMethod = (request: Param, options?) => ApiClient.invokeMethod(...); export default { fooMethod }
    /// 
    /// </summary>
    private string ConvertManagerToTs(string serviceName, CSharpClass cls)
    {
        var dtoImports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var methodDefs = new List<(string methodName, string paramType, string returnType, bool isStreaming)>();

        foreach (var method in cls.Methods)
        {
            // Only public methods are exported.
            if (method.Accessibility != AccessibilityEnum.Public)
                continue;

            // Only the first parameter is typed in TS, and further parameters are dropped. A
            // method without parameters gets request: any.
            var paramType = "any";
            if (method.Parameters?.Count > 0)
            {
                paramType = TypeScriptTypeMapper.MapCSharpTypeToTsType(method.Parameters[0].Type);
            }

            // IAsyncEnumerable results become streaming calls. Task results are unwrapped to their
            // inner type.
            var unwrapped = StripTaskOrStreamingWrapper(method.ReturnType, out bool isStreaming);
            // "void" is kept as it is and not passed to the mapper.
            if (!unwrapped.Equals("void", StringComparison.OrdinalIgnoreCase))
            {
                unwrapped = TypeScriptTypeMapper.MapCSharpTypeToTsType(unwrapped);
            }

            // Collects every non-built-in identifier from both types, including the ones nested in
            // generics, for the import.
            CollectTypeIfImportable(dtoImports, paramType);
            CollectTypeIfImportable(dtoImports, unwrapped);
            
            methodDefs.Add((method.Name, paramType, unwrapped, isStreaming));
        }
        
        var importBlock = new StringBuilder();
        var typeList = dtoImports
            .Where(t => !string.IsNullOrWhiteSpace(t)
                        && !t.Equals("void", StringComparison.OrdinalIgnoreCase)
                        && !t.Equals("any", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (typeList.Any())
        {
            // The set ignores case, so type names differing only in case produce a single import.
            importBlock.AppendLine($"import {{ {string.Join(", ", typeList)} }} from \"./AppDtos\";");
        }

        // The ApiClient import is always emitted, even when the class has no public methods.
        importBlock.AppendLine("import ApiClient, { ApiClientRequestOptions } from \"./ApiClient\";");
        importBlock.AppendLine();

        var methodsCode = new StringBuilder();
        var methodExports = new List<string>();

        foreach (var (methodName, paramType, returnType, isStreaming) in methodDefs)
        {
            methodExports.Add(methodName);

            // Streaming methods return no Promise. Each chunk goes to onData.
            if (isStreaming)
            {
                methodsCode.AppendLine(
                    $"const {methodName} = (request: {paramType}, onData: (chunk: {returnType}) => void, options?: ApiClientRequestOptions) =>");
                methodsCode.AppendLine(
                    $"  ApiClient.streamMethod(\"{serviceName}\", \"{cls.Name}\", \"{methodName}\", request, onData, options);");
            }
            else
            {
                methodsCode.AppendLine(
                    $"const {methodName} = (request: {paramType}, options?: ApiClientRequestOptions): Promise<{returnType}> =>");
                methodsCode.AppendLine(
                    $"  ApiClient.invokeMethod<{returnType}>(\"{serviceName}\", \"{cls.Name}\", \"{methodName}\", request, options);");
            }

            methodsCode.AppendLine();
        }

        var exportBlock = new StringBuilder();
        exportBlock.AppendLine("export default {");
        // Joined with "\n" whatever the platform's newline is. With no methods, the object body is
        // an empty line.
        exportBlock.AppendLine($"  {string.Join(",\n  ", methodExports)}");
        exportBlock.AppendLine("};");

        var finalSb = new StringBuilder();
        finalSb.Append(importBlock);
        finalSb.Append(methodsCode);
        finalSb.Append(exportBlock);

        return finalSb.ToString();
    }


    private void CollectTypeIfImportable(HashSet<string> dtoTypes, string typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName)) return;
        if (typeName.Equals("void", StringComparison.OrdinalIgnoreCase)) return;
        if (typeName.Equals("any", StringComparison.OrdinalIgnoreCase)) return;

        // Splits a type into identifiers. For example, "Record<string, FooDto[]>" yields Record,
        // string and FooDto, and only FooDto survives the built-in filter.
        foreach (Match m in Regex.Matches(typeName, @"[A-Za-z_][A-Za-z0-9_]*"))
        {
            if (TsBuiltInTypes.Contains(m.Value)) continue;
            dtoTypes.Add(m.Value);
        }
    }

    /// <summary>
    /// Ordinal and case-sensitive. "void" and "any" are already rejected above regardless of case.
    /// </summary>
    private static readonly HashSet<string> TsBuiltInTypes = new(StringComparer.Ordinal)
    {
        "string", "number", "boolean", "any", "void", "null", "undefined", "unknown",
        "object", "never", "bigint", "Date", "Array", "Record", "Promise", "Map", "Set"
    };


    /// <summary>
    /// Returns the text between the first '&lt;' and the last '&gt;'. For example,
    /// "Task&lt;List&lt;FooDto&gt;&gt;" gives "List&lt;FooDto&gt;", and
    /// "IAsyncEnumerable&lt;Item&gt;" gives "Item" with isStreaming set.
    /// </summary>
    private string StripTaskOrStreamingWrapper(string typeName, out bool isStreaming)
    {
        isStreaming = false;
        
        // A missing or blank return type counts as void.
        if (string.IsNullOrWhiteSpace(typeName))
        {
            return "void";
        }

        var idxOpen = typeName.IndexOf('<');
        var idxClose = typeName.LastIndexOf('>');

        // Checked before Task so that streaming results set isStreaming.
        if (typeName.StartsWith("IAsyncEnumerable") && idxOpen != -1 && idxClose != -1)
        {
            isStreaming = true;
            return typeName.Substring(idxOpen + 1, idxClose - idxOpen - 1).Trim();
        }
        
        if (typeName.StartsWith("Task") && idxOpen != -1 && idxClose != -1)
        {
            return typeName.Substring(idxOpen + 1, idxClose - idxOpen - 1).Trim();
        }

        // A bare Task counts as void. Any other type is returned unchanged.
        if (typeName.Trim().Equals("Task", StringComparison.OrdinalIgnoreCase))
        {
            return "void";
        }

        return typeName;
    }
}
