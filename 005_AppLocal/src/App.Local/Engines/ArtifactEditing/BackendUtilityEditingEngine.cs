using App.Local.Engines.ArtifactEditing;
using Contracts.Domain.Enums;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Services.App.Local.Accessors;
using Services.Contracts.Dto;

namespace Services.App.Local.Engines.ArtifactEditing;

public class BackendUtilityEditingEngine : BackendArtifactEditingEngineBase
{
    protected override ArtifactType ArtifactType => ArtifactType.BackendUtility;

    public BackendUtilityEditingEngine(CSharpSolutionAccessor accessor) : base(accessor) { }

    /// <summary>
    /// A static utility class is created without a DI registration: services.AddScoped&lt;T&gt;() does not compile for a static T.
    /// </summary>
    public override Task<CreateArtifactResultDto> CreateArtifact(CreateArtifactRequestDto request)
    {
        // True only when a class declaration named exactly the artifact name carries the static
        // modifier. A static class under any other name does not count, and the artifact then goes
        // through the registering base path.
        var isStatic = CSharpSyntaxTree.ParseText(request.InitialSourceText).GetRoot()
            .DescendantNodes().OfType<ClassDeclarationSyntax>()
            .Any(c => c.Identifier.Text == request.ArtifactName && c.Modifiers.Any(SyntaxKind.StaticKeyword));
        // A static utility skips registration. Any other utility keeps the base creation path.
        return isStatic ? CreateUnregisteredArtifact(request) : base.CreateArtifact(request);
    }
}
