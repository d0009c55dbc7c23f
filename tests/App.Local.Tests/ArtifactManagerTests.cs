/*
 * Exercises ArtifactManager through the fixture's invoke endpoint on a private copy of the sample
 * project at ~/RideProjects/ArtifactSample. The copy is made from samples/SampleProject only when
 * absent and is kept across tests. Scaffold produces minimal source and the service name each
 * artifact type is created under, while Call and CreateBackend wrap the invocations. Tests check
 * the files on disk and the registrations in Program.cs, and each test deletes what it created so
 * the next one finds the same tree.
 */
using System.Net;
using Contracts.Domain.Enums;
using Services.Contracts.Dto;

namespace App.Local.Tests;

/// <summary>
/// ArtifactManager on its own copy of the sample project (~/RideProjects/ArtifactSample), so its edits touch no other test's.
/// </summary>
[Collection("App")]
public class ArtifactManagerTests
{
    private const string Project = "ArtifactSample";
    private readonly AppFixture app;
    private readonly string root;

    public ArtifactManagerTests(AppFixture app)
    {
        this.app = app;
        root = Path.Combine(app.Home, "RideProjects", Project);
        // Copying only when the directory is missing means anything a test leaves behind persists,
        // which is why each test deletes its artifacts at the end.
        if (!Directory.Exists(root)) CopyDirectory(Path.Combine(AppFixture.RepoRoot, "samples", "SampleProject"), root);
    }

    /// <summary>
    /// Read afresh on every access, so each assertion sees the file as it is after the latest call.
    /// </summary>
    private string ProgramCs => File.ReadAllText(Path.Combine(root, "Services", "App.Api", "Program.cs"));

    /// <summary>
    /// Backend types map to a service folder and namespace, and frontend types fall to the default
    /// arm with an empty service name and a default-exported function. For example, (Engine,
    /// "ShopEngine") gives "App.Api" and a class ShopEngine in namespace App.Api.Engines.
    /// </summary>
    private static (string Service, string Source) Scaffold(ArtifactType type, string name) => type switch
    {
        ArtifactType.Manager or ArtifactType.Engine or ArtifactType.Accessor =>
            ("App.Api", $"namespace App.Api.{type}s;\n\npublic class {name}\n{{\n}}\n"),
        ArtifactType.BackendUtility => ("App.Api", $"namespace App.Api.Utilities;\n\npublic class {name}\n{{\n}}\n"),
        ArtifactType.Dto => ("Contracts.Dto", $"namespace Contracts.Dto;\n\npublic class {name}\n{{\n}}\n"),
        ArtifactType.Enum => ("Contracts.Domain", $"namespace Contracts.Domain.Enums;\n\npublic enum {name}\n{{\n    One\n}}\n"),
        ArtifactType.DatabaseContract or ArtifactType.LogicContract =>
            ("Contracts.Domain", $"namespace Contracts.Domain;\n\npublic class {name}\n{{\n}}\n"),
        _ => ("", $"export default function {name}() {{\n  return null;\n}}\n")
    };

    /// <summary>
    /// Every call goes to ArtifactManager; the request objects are mostly anonymous types that
    /// serialize to the expected DTO shape.
    /// </summary>
    private Task<T> Call<T>(string method, object request) => app.Invoke<T>("ArtifactManager", method, request);

    [Theory]
    [InlineData(ArtifactType.View, "views/Shop{0}.tsx")]
    [InlineData(ArtifactType.Component, "components/Shop{0}.tsx")]
    [InlineData(ArtifactType.Store, "stores/Shop{0}.ts")]
    [InlineData(ArtifactType.FrontendUtility, "utils/Shop{0}.ts")]
    [InlineData(ArtifactType.Manager, "Services/App.Api/Managers/Shop{0}.cs")]
    [InlineData(ArtifactType.Engine, "Services/App.Api/Engines/Shop{0}.cs")]
    [InlineData(ArtifactType.Accessor, "Services/App.Api/Accessors/Shop{0}.cs")]
    [InlineData(ArtifactType.BackendUtility, "Services/App.Api/Utilities/Shop{0}.cs")]
    [InlineData(ArtifactType.Dto, "Services/Contracts.Dto/Shop{0}.cs")]
    [InlineData(ArtifactType.Enum, "Services/Contracts.Domain/Enums/Shop{0}.cs")]
    [InlineData(ArtifactType.DatabaseContract, "Services/Contracts.Domain/Database/Shop{0}.cs")]
    [InlineData(ArtifactType.LogicContract, "Services/Contracts.Domain/Logic/Shop{0}.cs")]
    public async Task CreateReadEditDelete_EachArtifactType(ArtifactType type, string relativePath)
    {
        // Names are unique per type, such as ShopView or ShopEnum, so the theory cases never touch
        // each other's files.
        var name = "Shop" + type;
        var (service, source) = Scaffold(type, name);
        // This anonymous object's members are copied into each request, with one extra source-text
        // member added where a call needs it.
        var at = new { ArtifactType = type, ProjectName = Project, ServiceName = service, ArtifactName = name };
        // Backend paths are relative to the project root and frontend ones to react-app/src, and
        // the {0} takes the type name. For example, components/Shop{0}.tsx becomes
        // react-app/src/components/ShopComponent.tsx.
        var expectedPath = Path.Combine(relativePath.StartsWith("Services") ? root : Path.Combine(root, "react-app", "src"), string.Format(relativePath, type));
        // Only these four types get a services.AddScoped registration in Program.cs.
        var isService = type is ArtifactType.Manager or ArtifactType.Engine or ArtifactType.Accessor or ArtifactType.BackendUtility;

        var created = await Call<CreateArtifactResultDto>("CreateArtifact", new { at.ArtifactType, at.ProjectName, at.ServiceName, at.ArtifactName, InitialSourceText = source });
        Assert.True(created.Success, created.Message);
        Assert.Equal(expectedPath, created.FilePath);
        // Comparing the bool checks both directions: the registration is present for service types
        // and absent for every other type.
        Assert.Equal(isService, ProgramCs.Contains($"services.AddScoped<{name}>();"));

        Assert.Equal(source, (await Call<ReadArtifactResultDto>("ReadArtifact", at)).SourceText);

        // Inserts a comment after every opening brace. Every scaffold, including the enum and
        // frontend ones, has a brace, so every case gets a real change.
        var edited = source.Replace("{", "{\n    // edited");
        Assert.True((await Call<EditArtifactResultDto>("EditArtifact", new { at.ArtifactType, at.ProjectName, at.ServiceName, at.ArtifactName, NewSourceText = edited })).Success);
        Assert.Equal(edited, File.ReadAllText(expectedPath));
        Assert.Equal(edited, (await Call<ReadArtifactResultDto>("ReadArtifact", at)).SourceText);

        Assert.True((await Call<DeleteArtifactResultDto>("DeleteArtifact", at)).Success);
        Assert.False(File.Exists(expectedPath));
        // Deleting the artifact also removes its registration from Program.cs.
        Assert.DoesNotContain($"<{name}>", ProgramCs);
        // Reading a deleted artifact returns an empty SourceText rather than failing.
        Assert.Equal("", (await Call<ReadArtifactResultDto>("ReadArtifact", at)).SourceText);
    }

    [Fact]
    public async Task AddEditAndDeleteAMethod()
    {
        var at = await CreateBackend(ArtifactType.Manager, "OrderManager");

        var added = await Call<AddMethodResultDto>("AddMethod", new { at.ArtifactType, at.ProjectName, at.ServiceName, at.ArtifactName, MethodSourceText = "public int Count() => 1;" });
        Assert.Contains("public int Count() => 1;", added.NewSourceText);

        // The method is found by name and its whole text is replaced, so the old body must be
        // gone.
        var editedMethod = await Call<EditMethodResultDto>("EditMethod", new { at.ArtifactType, at.ProjectName, at.ServiceName, at.ArtifactName, MethodName = "Count", NewMethodSourceText = "public int Count() => 2;" });
        Assert.Contains("public int Count() => 2;", editedMethod.NewSourceText);
        Assert.DoesNotContain("=> 1;", editedMethod.NewSourceText);

        var deleted = await Call<DeleteMethodResultDto>("DeleteMethod", new { at.ArtifactType, at.ProjectName, at.ServiceName, at.ArtifactName, MethodName = "Count" });
        // The class is OrderManager, so "Count" appearing nowhere shows the method was removed
        // entirely.
        Assert.DoesNotContain("Count", deleted.NewSourceText);
        // The returned text matches the file on disk, so the change was written.
        Assert.Equal(deleted.NewSourceText, File.ReadAllText(Path.Combine(root, "Services", "App.Api", "Managers", "OrderManager.cs")));
        await Call<DeleteArtifactResultDto>("DeleteArtifact", at);
    }

    [Fact]
    public async Task AddAFieldAPropertyAndADependency()
    {
        var at = await CreateBackend(ArtifactType.Engine, "PriceEngine");

        await Call<AddFieldResultDto>("AddField", new { at.ArtifactType, at.ProjectName, at.ServiceName, at.ArtifactName, FieldSourceText = "private int _rate;" });
        await Call<AddPropertyResultDto>("AddProperty", new { at.ArtifactType, at.ProjectName, at.ServiceName, at.ArtifactName, PropertySourceText = "public string Currency { get; set; }" });
        // The PriceEngine scaffold has no constructor, so the asserted constructor with its
        // parameter and assignment must be created along with the readonly field.
        var result = await Call<AddDependencyResultDto>("AddDependency", new { at.ArtifactType, at.ProjectName, at.ServiceName, at.ArtifactName, DependencyTypeName = "IServiceProvider", FieldName = "provider" });

        Assert.True(result.Success);
        foreach (var part in new[] { "private int _rate;", "public string Currency { get; set; }", "private readonly IServiceProvider provider;",
                     "public PriceEngine(IServiceProvider provider)", "this.provider = provider;" })
            Assert.Contains(part, result.NewSourceText);
        await Call<DeleteArtifactResultDto>("DeleteArtifact", at);

        // a constructor with an expression body keeps its assignment and takes the new one
        var tax = await CreateBackend(ArtifactType.Engine, "TaxEngine", "namespace App.Api.Engines;\n\npublic class TaxEngine\n{\n    private readonly int _rate;\n    public TaxEngine(int rate) => _rate = rate;\n}\n");
        var taxResult = await Call<AddDependencyResultDto>("AddDependency", new { tax.ArtifactType, tax.ProjectName, tax.ServiceName, tax.ArtifactName, DependencyTypeName = "IServiceProvider", FieldName = "provider" });
        Assert.True(taxResult.Success);
        // The existing statement and the new assignment run together with no separator, which
        // shows the expression body was turned into a block.
        foreach (var part in new[] { "IServiceProvider provider)", "_rate = rate;this.provider = provider;" })
            Assert.Contains(part, taxResult.NewSourceText);
        Assert.DoesNotContain("=>", taxResult.NewSourceText);
        await Call<DeleteArtifactResultDto>("DeleteArtifact", tax);
    }

    [Theory]
    [InlineData(ArtifactType.View, "AddMethod")]
    [InlineData(ArtifactType.Component, "AddField")]
    [InlineData(ArtifactType.Store, "AddProperty")]
    [InlineData(ArtifactType.FrontendUtility, "AddDependency")]
    public async Task MemberEdits_RefuseFrontendTypes(ArtifactType type, string method)
    {
        // Post is used instead of Invoke so the 500 response and its body can be inspected.
        var response = await app.Post("ArtifactManager", method, new { ArtifactType = type, ProjectName = Project, ArtifactName = "Any" });

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains($"{type} does not support method/field/property/dependency editing operations.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AStaticUtilityIsNotRegistered_AndAnExistingFrontendFileIsNotOverwritten()
    {
        // A static class gets no registration, so its name never appears in Program.cs.
        var at = await CreateBackend(ArtifactType.BackendUtility, "TextHelpers", "namespace App.Api.Utilities;\n\npublic static class TextHelpers\n{\n}\n");
        Assert.DoesNotContain("TextHelpers", ProgramCs);
        await Call<DeleteArtifactResultDto>("DeleteArtifact", at);

        var view = new { ArtifactType = ArtifactType.View, ProjectName = Project, ArtifactName = "Twice", InitialSourceText = "export {};\n" };
        await Call<CreateArtifactResultDto>("CreateArtifact", view);
        // The with expression copies the anonymous view request, changing only its source.
        var again = await app.Post("ArtifactManager", "CreateArtifact", view with { InitialSourceText = "// other" });
        Assert.Equal(HttpStatusCode.InternalServerError, again.StatusCode);
        // The file keeps its first content after the refused create.
        Assert.Equal("export {};\n", File.ReadAllText(Path.Combine(root, "react-app", "src", "views", "Twice.tsx")));
        Assert.True((await Call<DeleteArtifactResultDto>("DeleteArtifact", view)).Success);
    }

    /// <summary>
    /// Returns a ReadArtifactRequestDto whose fields later calls copy into their own requests;
    /// source falls back to the scaffold.
    /// </summary>
    private async Task<ReadArtifactRequestDto> CreateBackend(ArtifactType type, string name, string? source = null)
    {
        var (service, scaffold) = Scaffold(type, name);
        source ??= scaffold;
        var at = new ReadArtifactRequestDto { ArtifactType = type, ProjectName = Project, ServiceName = service, ArtifactName = name };
        var created = await Call<CreateArtifactResultDto>("CreateArtifact", new { at.ArtifactType, at.ProjectName, at.ServiceName, at.ArtifactName, InitialSourceText = source });
        Assert.True(created.Success, created.Message);
        return at;
    }

    private static void CopyDirectory(string from, string to)
    {
        // String Replace swaps the source prefix for the target in each path. Directories are made
        // first so every copied file has its folder.
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        // Creates the root itself, which the loop above does not do when the tree has no
        // subdirectories.
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(from, to));
    }
}
