using App.Local.Utilities.Helpers;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Services.App.Local.Engines.ArtifactEditing;

/// <summary>
/// Base class for editing engines that provides shared helpers for DI registration.
/// </summary>
public abstract class ArtifactEditingEngineBase
{
    /// <summary>
    /// Registers an artifact type in the corresponding service's Program.cs file
    /// by appending the appropriate service registration code to the matching DI method,
    /// and ensuring the namespace import is present.
    /// </summary>
    /// <param name="projectName">Backend project name (e.g., "App.Local", "App.Cloud").</param>
    /// <param name="serviceName">Service directory name (e.g., "qmicallprotosender").</param>
    /// <param name="interfaceName">Interface type name (e.g., "IQmiCallProtoSender").</param>
    /// <param name="implementationName">Implementation type name (e.g., "QmiCallProtoSender").</param>
    /// <param name="artifactNamespace">Namespace to import (e.g., "Services.Example.Services.SIM").</param>
    /// <param name="kind">The DI registration kind (Scoped, Singleton, Transient).</param>
    protected async Task RegisterInProgramAsync(
        string projectName,
        string serviceName,
        string interfaceName,
        string implementationName,
        string artifactNamespace,
        DiRegistrationKind kind = DiRegistrationKind.Scoped)
    {
        // Build full Program.cs path from project + service names
        var programFilePath = ProjectPathHelper.GetProgramCsPath(projectName, serviceName);

        var programCsContent = await File.ReadAllTextAsync(programFilePath);
        var tree = CSharpSyntaxTree.ParseText(programCsContent);
        var root = await tree.GetRootAsync();

        // ✅ Ensure namespace import
        var compilationUnit = (CompilationUnitSyntax)root;
        // Compares the name text only, so an aliased or static using of that name also counts.
        if (!compilationUnit.Usings.Any(u => u.Name.ToString() == artifactNamespace))
        {
            var usingDirective = SyntaxFactory.UsingDirective(SyntaxFactory.ParseName(artifactNamespace));
            compilationUnit = compilationUnit.AddUsings(usingDirective);
            root = compilationUnit;
        }

        // Determine DI kind (Scoped = default fallback)
        string kindString = kind switch
        {
            DiRegistrationKind.Scoped => "AddScoped",
            DiRegistrationKind.Singleton => "AddSingleton",
            DiRegistrationKind.Transient => "AddTransient",
            _ => "AddScoped"
        };

        // Locate DI method for this service layer
        var methods = root.DescendantNodes().OfType<MethodDeclarationSyntax>();
        // A method matches when its name contains the Add* name, in any case, and the first match
        // wins. If none matches, the registration goes into GetScopedServices whatever the kind.
        var method = methods.FirstOrDefault(m => m.Identifier.Text.Contains(kindString, System.StringComparison.OrdinalIgnoreCase))
                     ?? methods.FirstOrDefault(m => m.Identifier.Text == "GetScopedServices");

        if (method is null)
            throw new System.InvalidOperationException($"No matching DI method found for kind {kindString}.");

        // For example, IFoo and Foo give "<IFoo, Foo>", while Foo and Foo give "<Foo>".
        var genericArg = (interfaceName != implementationName)
            ? $"<{interfaceName}, {implementationName}>"
            : $"<{implementationName}>";

        var addLine = $"services.{kindString}{genericArg}();";
        var newStatement = SyntaxFactory.ParseStatement(addLine);

        // The matched method must have a block body.
        var body = method.Body!;
        // Duplicate check: only top-level expression statements whose text contains the exact line
        // count, so a copy with different spacing is added again.
        if (!body.Statements
                .OfType<ExpressionStatementSyntax>()
                .Any(x => x.ToString().Contains(addLine.Trim())))
        {
            body = body.AddStatements(newStatement);
            var updatedMethod = method.WithBody(body);
            // This works only because the using was added before the methods were read from the
            // new root, so method is a node of root.
            root = root.ReplaceNode(method, updatedMethod);
        }

        // The whole file is reformatted and rewritten even when nothing was added.
        await File.WriteAllTextAsync(programFilePath, root.NormalizeWhitespace().ToFullString());
    }

    /// <summary>
    /// Removes any DI registration lines like:
    ///     services.AddScoped&lt;Class&gt;();
    ///     services.AddSingleton&lt;Class&gt;();
    ///     services.AddTransient&lt;Class&gt;();
    /// </summary>
    public async Task RemoveDiRegistrationAsync(string programFilePath, string className, string folderName, string serviceName)
    {
        var allLines = (await File.ReadAllLinesAsync(programFilePath)).ToList();

        // Match: services.Add{Singleton|Scoped|Transient}<[Interface, ]ClassName>()
        var regex = new Regex($@"services\.Add(Singleton|Scoped|Transient)<\s*(?:[\w\.]+\s*,\s*)?{className}\s*>\s*\(\s*\)\s*;");

        // Matching is per line, so a registration split across lines stays.
        var filteredLines = allLines.Where(line => !regex.IsMatch(line)).ToList();

        await File.WriteAllLinesAsync(programFilePath, filteredLines);
    }
}
