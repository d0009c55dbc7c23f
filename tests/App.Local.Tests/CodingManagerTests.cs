/*
 * Exercises CodingManager's file, search, diff, git, config, package and chat jobs on the sample
 * project through the fixture's invoke endpoint. The constructor runs samples/setup.sh before
 * every test, so each test starts from the same tree and its edits need no cleanup. Run executes
 * external tools and fails on a nonzero exit, Files flattens a returned tree, and Cloud posts
 * straight to the cloud stub to read back cloud state. The later tests pin the rules the jobs rest
 * on: diff parsing, refusal of paths outside the project, and what search skips.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.RepoFs;
using Services.Contracts.Dto;

namespace App.Local.Tests;

/// <summary>CodingManager's jobs on the sample project (samples/setup.sh puts it at ~/RideProjects/SampleProject before each test).</summary>
[Collection("App")]
public class CodingManagerTests
{
    private const string P = AppFixture.ProjectName;
    /// <summary>
    /// Project and task ids that the configs, undo and chat calls pass; the cloud task is read back
    /// with the same pair.
    /// </summary>
    private const string ProjectId = "ab0084c5-0e62-4569-832f-64da3ff294e7";
    private const string TaskId = "eaade572-3501-426d-bf91-5ac1fb7600e1";
    private readonly AppFixture app;
    private readonly string root;

    public CodingManagerTests(AppFixture app)
    {
        this.app = app;
        root = Path.Combine(app.Home, "RideProjects", P);
        // xUnit builds a new instance per test, so setup runs before each one.
        Run("bash", Path.Combine(AppFixture.RepoRoot, "samples", "setup.sh"), app.GiteaRoot);
    }

    private Task<T> Call<T>(string method, object request) => app.Invoke<T>("CodingManager", method, request);
    private string Read(string relative) => File.ReadAllText(Path.Combine(root, relative));

    private static string Run(string file, params string[] args)
    {
        // Both streams are redirected so the tool's output can go into the failure message.
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Output and error text are joined, used in the assertion message, and returned, for
        // example git log's subject line.
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{file} {string.Join(' ', args)}: {output}");
        return output;
    }

    /// <summary>
    /// Recursive flatten: the directory's own files, followed by those of every subdirectory at any
    /// depth.
    /// </summary>
    private static IEnumerable<FileTreeFileDto> Files(FileTreeDirectoryDto dir) => dir.Files.Concat(dir.Subdirectories.SelectMany(Files));

    [Fact]
    public async Task FileTree_FollowsGitignoreMarksChangesAndGroupsTheArchitecture()
    {
        // Appending makes Program.cs differ from the last commit, so its DiffState is Modified.
        // The empty bin folder checks that ignored build output is left out of the tree.
        File.AppendAllText(Path.Combine(root, "Services/App.Api/Program.cs"), "// changed\n");
        Directory.CreateDirectory(Path.Combine(root, "Services/App.Api/bin"));

        var tree = await Call<FileTreeDirectoryDto>("GetProjectFileTreeAsync", new GetProjectFileTreeRequestDto { ProjectName = P });
        var below = await Call<FileTreeDirectoryDto>("GetProjectFileTreeAtAsync", new GetProjectFileTreeAtRequestDto { ProjectName = P, BaseDirectory = "react-app/src" });
        var text = await Call<GetStructuredPlainTextFileTreeResponseDto>("GetStructuredPlainTextFileTreeAt", new GetProjectFileTreeAtRequestDto { ProjectName = P });
        // The focused tree groups files by architecture and names them without extension, for
        // example ProjectManager and Enums/ProjectStatus.
        var focused = await Call<FileTreeDirectoryDto>("GetProjectFileTreeFocusedAsync", new GetProjectFileTreeRequestDto { ProjectName = P });

        Assert.Equal(DiffType.Modified, Files(tree).Single(f => f.FilePath == "Services/App.Api/Program.cs").DiffState);
        Assert.DoesNotContain(Files(tree), f => f.FilePath.Contains("/bin/") || f.FilePath.StartsWith(".git"));
        Assert.Contains(Files(below), f => f.Name == "HomeView.tsx");
        Assert.DoesNotContain(Files(below), f => f.Name == "package.json");
        Assert.Contains("ProjectManager.cs", text.PlainTextTree);
        Assert.Contains(Files(focused), f => f.Name == "ProjectManager");
        Assert.Contains(focused.Subdirectories, d => d.Name == "Enums" && d.Files.Any(f => f.Name == "ProjectStatus"));
    }

    [Fact]
    public async Task ReadFiles_ReadsWholeOrLinesAndAnswersMissingAndOutsidePaths()
    {
        var slice = await Call<FileContentDto>("ReadFile", new ReadFileRequestDto { ProjectName = P, RelativeFilePath = "Services/App.Api/AppConfiguration.cs", StartLine = 3, EndLine = 4, IncludeLineNumber = true });
        // Results keep request order: a real file, a missing one, and a path climbing out of the
        // project.
        var batch = await Call<ReadFilesResponseDto>("ReadFiles", new ReadFilesRequestDto
        {
            ProjectName = P,
            Requests = [new() { RelativeFilePath = "react-app/package.json" }, new() { RelativeFilePath = "no/such.txt" }, new() { RelativeFilePath = "../../outside.txt" }]
        });

        Assert.True(slice.FileExists);
        Assert.Equal((3, 4, true), (slice.StartLine, slice.EndLine, slice.IsTruncated));
        Assert.Contains("public class AppConfiguration", slice.Content);
        Assert.Contains("\"name\": \"sample-project\"", batch.Results[0].Content);
        Assert.False(batch.Results[1].FileExists);
        Assert.False(batch.Results[2].FileExists);
        // The outside path reports not existing plus an error message, unlike the merely missing
        // file.
        Assert.NotNull(batch.Results[2].ErrorMessage);
    }

    [Fact]
    public async Task Search_FindsLinesCaseInsensitivelyInAFolderOrFile()
    {
        // The lower-case query still matches ListProjects in both C# and TypeScript files.
        var all = await Call<FullTextSearchResponseDto>("FullTextSearch", new FullTextSearchRequestDto { ProjectName = P, Query = "listprojects" });
        // FilePath narrows the search to one file, in which exactly one line mentions Garden.
        var inFile = await Call<FindInCodebaseResponseDto>("FindInCodebase", new FindInCodebaseRequestDto { ProjectName = P, Query = "Garden", FilePath = "Services/App.Api/Accessors/ProjectAccessor.cs" });
        var batch = await Call<FindInCodebaseBatchResponseDto>("FindInCodebaseBatch", new FindInCodebaseBatchRequestDto
        {
            ProjectName = P, Requests = [new() { Query = "ProjectStatus" }, new() { Query = "nothing-like-this" }]
        });

        Assert.Contains(all.Results, r => r.FilePath.EndsWith("ProjectManager.cs"));
        Assert.Contains(all.Results, r => r.FilePath.EndsWith("HomeView.tsx"));
        Assert.Single(inFile.Results);
        // Each batch entry gets its own result list, in request order, and a query with no hits
        // gives an empty list.
        Assert.NotEmpty(batch.Results[0].Results);
        Assert.Empty(batch.Results[1].Results);
    }

    [Fact]
    public async Task EditOneFile_AppliesDiffsAndTextAndRegeneratesTheTypeScriptApi()
    {
        const string diff = "--- a/Services/Contracts.Dto/ProjectDto.cs\n+++ b/Services/Contracts.Dto/ProjectDto.cs\n@@ -7,3 +7,4 @@\n     public string Name { get; set; } = string.Empty;\n     public ProjectStatus Status { get; set; }\n+    public int Stars { get; set; }\n }\n";
        // DryRun checks that the diff applies but leaves the file as it was.
        var preview = await Call<UpdateFileResponseDto>("UpdateFile", new UpdateFileRequestDto { ProjectName = P, RelativeFilePath = "Services/Contracts.Dto/ProjectDto.cs", UnifiedDiff = diff, DryRun = true });
        Assert.True(preview.Success, preview.Message);
        Assert.DoesNotContain("Stars", Read("Services/Contracts.Dto/ProjectDto.cs"));

        var updated = await Call<UpdateFileResponseDto>("UpdateFile", new UpdateFileRequestDto { ProjectName = P, RelativeFilePath = "Services/Contracts.Dto/ProjectDto.cs", UnifiedDiff = diff });
        Assert.True(updated.Success, updated.Message);
        // Changing a DTO regenerates react-app/src/api/AppDtos.ts with the new field as a number.
        Assert.Contains("Stars: number;", Read("react-app/src/api/AppDtos.ts"));

        // A manager implementing IManagerService gets a generated TypeScript client: one function
        // per method, with the single parameter becoming request.
        var manager = "using App.ServiceInvoker.Interfaces;\nusing Contracts.Dto;\n\nnamespace App.Api.Managers;\n\npublic class StarManager : IManagerService\n{\n    public Task<ProjectDto> Star(ProjectDto project) => Task.FromResult(project);\n    public Task<List<ProjectDto>> Starred(bool mine) => Task.FromResult(new List<ProjectDto>());\n}\n";
        var added = await Call<CSharpApiGenerationResultDto>("AddNewFile", new AddFileRequestDto { ProjectName = P, RelativeFilePath = "Services/App.Api/Managers/StarManager.cs", Content = manager });
        Assert.True(added.Success, added.Message);
        var starManagerTs = Read("react-app/src/api/StarManager.ts");
        Assert.Contains("ApiClient.invokeMethod<ProjectDto>(\"Api\", \"StarManager\", \"Star\"", starManagerTs);
        // bool maps to boolean and List<ProjectDto> to ProjectDto[].
        Assert.Contains("const Starred = (request: boolean, options?: ApiClientRequestOptions): Promise<ProjectDto[]>", starManagerTs);
        Assert.Contains("import { ProjectDto } from \"./AppDtos\";", starManagerTs);

        // main.tsx is replaced, renamed to index.tsx, then moved into views; deleting
        // StarManager.cs also removes its generated client.
        var text = await Call<UpdateFileResponseDto>("UpdateFile", new UpdateFileRequestDto { ProjectName = P, RelativeFilePath = "react-app/src/main.tsx", NewContent = "export {};\n" });
        var renamed = await Call<CSharpApiGenerationResultDto>("RenameFile", new RenameFileRequestDto { ProjectName = P, SourceRelativeFilePath = "react-app/src/main.tsx", TargetRelativeFilePath = "react-app/src/index.tsx" });
        var moved = await Call<CSharpApiGenerationResultDto>("MoveFile", new MoveFileRequestDto { ProjectName = P, SourceRelativeFilePath = "react-app/src/index.tsx", TargetRelativeFilePath = "react-app/src/views/index.tsx" });
        var deleted = await Call<OperationResultDto>("DeleteFile", new DeleteFileRequestDto { ProjectName = P, RelativeFilePath = "Services/App.Api/Managers/StarManager.cs" });
        // Writing the generated AppDtos.ts directly is refused.
        var refused = await Call<UpdateFileResponseDto>("UpdateFile", new UpdateFileRequestDto { ProjectName = P, RelativeFilePath = "react-app/src/api/AppDtos.ts", NewContent = "x" });

        Assert.True(text.Success && renamed.Success && moved.Success && deleted.Success, $"{text.Message} {renamed.Message} {moved.Message} {deleted.Message}");
        Assert.Equal("export {};\n", Read("react-app/src/views/index.tsx"));
        Assert.False(File.Exists(Path.Combine(root, "Services/App.Api/Managers/StarManager.cs")));
        Assert.False(File.Exists(Path.Combine(root, "react-app/src/api/StarManager.ts")));
        Assert.False(refused.Success);
    }

    [Fact]
    public async Task BatchedEdits_PreviewThenApply_AndAFailingOperationRollsAllBack()
    {
        // Local helper that pairs an operation with its arguments.
        BatchedRepoFsOperationDto Op(BatchedRepoFsOperation op, BatchedRepoFsToolArgsDto args) => new() { Operation = op, Args = args };
        var ops = new List<BatchedRepoFsOperationDto>
        {
            Op(BatchedRepoFsOperation.AddDirectory, new() { DirectoryPath = "react-app/src/stores/user" }),
            Op(BatchedRepoFsOperation.AddFile, new() { FilePath = "react-app/src/stores/user/userStore.ts", NewContent = "export const user = {};\n" }),
            Op(BatchedRepoFsOperation.ReplaceFile, new() { FilePath = "react-app/src/main.tsx", NewContent = "export {};\n" }),
        };

        // The preview reports each operation's resulting content without touching the disk.
        var preview = await Call<BatchedRepoFsPreviewResponseDto>("PreviewBatchedRepoFs", new BatchedRepoFsPreviewRequestDto { ProjectName = P, Operations = ops });
        Assert.True(preview.Success, preview.Error);
        Assert.Equal("export {};\n", preview.Items.Single(i => i.Operation == BatchedRepoFsOperation.ReplaceFile).NewContent);
        Assert.False(File.Exists(Path.Combine(root, "react-app/src/stores/user/userStore.ts")));

        // The diff's removed line does not exist in HomeView.tsx, so this fourth operation fails
        // and the three before it are undone: the new directory is gone and main.tsx still has
        // createRoot.
        var failing = ops.Append(Op(BatchedRepoFsOperation.EditFile, new() { FilePath = "react-app/src/views/HomeView.tsx", UnifiedDiff = "@@ -1,1 +1,1 @@\n-no such line\n+x\n" })).ToList();
        var rolledBack = await Call<BatchedRepoFsResponseDto>("BatchedRepoFs", new BatchedRepoFsRequestDto { ProjectName = P, Operations = failing });
        Assert.False(rolledBack.Success);
        Assert.False(Directory.Exists(Path.Combine(root, "react-app/src/stores/user")));
        Assert.Contains("createRoot", Read("react-app/src/main.tsx"));

        // AcceptedOperationIndexes selects the first three, counted from zero, so the failing edit
        // at index 3 is skipped and the batch succeeds.
        var applied = await Call<BatchedRepoFsResponseDto>("BatchedRepoFs", new BatchedRepoFsRequestDto { ProjectName = P, Operations = failing, AcceptedOperationIndexes = [0, 1, 2] });
        Assert.True(applied.Success, applied.Error);
        Assert.Equal("export const user = {};\n", Read("react-app/src/stores/user/userStore.ts"));
        Assert.Equal("export {};\n", Read("react-app/src/main.tsx"));
    }

    [Fact]
    public async Task Directories_AddMoveRenameAndDeleteOnlyWhenConfirmed()
    {
        var added = await Call<OperationResultDto>("AddDirectory", new AddDirectoryRequestDto { ProjectName = P, RelativeDirectoryPath = "react-app/src/hooks" });
        var moved = await Call<OperationResultDto>("MoveDirectory", new MoveDirectoryRequestDto { ProjectName = P, SourceRelativeDirectoryPath = "react-app/src/hooks", TargetRelativeDirectoryPath = "react-app/src/components/hooks" });
        var renamed = await Call<OperationResultDto>("RenameDirectory", new MoveDirectoryRequestDto { ProjectName = P, SourceRelativeDirectoryPath = "react-app/src/components/hooks", TargetRelativeDirectoryPath = "react-app/src/components/uses" });
        // Without ConfirmDelete the delete is refused and the directory stays.
        var unconfirmed = await Call<OperationResultDto>("DeleteDirectory", new DeleteDirectoryRequestDto { ProjectName = P, RelativeDirectoryPath = "react-app/src/components/uses" });
        Assert.True(added.Success && moved.Success && renamed.Success, $"{added.Message} {moved.Message} {renamed.Message}");
        Assert.False(unconfirmed.Success);
        Assert.True(Directory.Exists(Path.Combine(root, "react-app/src/components/uses")));

        var deleted = await Call<OperationResultDto>("DeleteDirectory", new DeleteDirectoryRequestDto { ProjectName = P, RelativeDirectoryPath = "react-app/src/components/uses", ConfirmDelete = true });
        Assert.True(deleted.Success, deleted.Message);
        Assert.False(Directory.Exists(Path.Combine(root, "react-app/src/components/uses")));
    }

    [Fact]
    public async Task Changes_AreListedDiffedGroupedAndUndone()
    {
        // One backend file and one frontend file are changed, which gives two diffs and two listed
        // files.
        File.AppendAllText(Path.Combine(root, "Services/App.Api/Engines/ProjectEngine.cs"), "// engine note\n");
        File.AppendAllText(Path.Combine(root, "react-app/src/views/HomeView.tsx"), "// view note\n");
        var request = new GetDiffsRequestDto { ProjectName = P };

        var diffs = await Call<GetDiffsResponseDto>("GetCurrentDiffs", request);
        var listed = await Call<ListChangedFilesResponseDto>("ListChangedFiles", new ListChangedFilesRequestDto { ProjectName = P });
        var grouped = await Call<FileTreeDirectoryDto>("GetChangedFilesGroupedTree", request);
        var one = await Call<GetDiffsResponseDto>("GetFileDiffs", new GetFileDiffsRequestDto { ProjectName = P, FilePaths = ["react-app/src/views/HomeView.tsx"] });

        Assert.Equal(2, diffs.FileDiffs.Count);
        Assert.Contains("+// engine note", diffs.FileDiffs.Single(d => d.FileName == "ProjectEngine.cs").DiffContent);
        Assert.Equal(2, listed.ChangedFiles.Count);
        Assert.Contains(Files(grouped), f => f.Name == "HomeView.tsx");
        Assert.Contains("+// view note", one.FileDiffs.Single().DiffContent);

        var undoOne = await Call<OperationResultDto>("UndoFileChanges", new UndoFileChangesRequestDto { ProjectName = P, RelativeFilePath = "react-app/src/views/HomeView.tsx" });
        Assert.True(undoOne.Success, undoOne.Message);
        Assert.DoesNotContain("view note", Read("react-app/src/views/HomeView.tsx"));

        // Undoing the task reverts the remaining engine change, so no diffs are left.
        var undoAll = await Call<OperationResultDto>("UndoAllTaskChanges", new UndoAllTaskChangesRequestDto { ProjectName = P, ProjectId = Guid.Parse(ProjectId), TaskId = Guid.Parse(TaskId) });
        Assert.True(undoAll.Success, undoAll.Message);
        Assert.Empty((await Call<GetDiffsResponseDto>("GetCurrentDiffs", request)).FileDiffs);
    }

    [Fact]
    public async Task CommitAndPush_TheCommitReachesTheBareRemote()
    {
        File.AppendAllText(Path.Combine(root, "README.md"), "\nCommitted from the test.\n");

        var result = await Call<OperationResultDto>("CommitAndPushChanges", new CommitChangesRequestDto { ProjectName = P, CommitMessage = "Docs: a note", AuthorName = "Dev User", AuthorEmail = "dev@ride.example" });

        Assert.True(result.Success, result.Message);
        // The remote is a bare repository under app.GiteaRoot, and git log on its main branch
        // shows the pushed subject.
        var bare = Path.Combine(app.GiteaRoot, "sample-org", "SampleProject.git");
        Assert.Equal("Docs: a note", Run("git", "--git-dir", bare, "log", "-1", "--format=%s", "main").Trim());
    }

    [Fact]
    public async Task Configs_AreListedWithSecretsBlankedAndUpdatedInTheProjectFiles()
    {
        // Secret values such as ApiKey come back null, while plain ones like VITE_APP_TITLE keep
        // their value.
        var all = await Call<GetAllConfigsResponseDto>("GetAllConfigsAsync", new GetAllConfigsRequestDto { ProjectId = Guid.Parse(ProjectId), TaskId = TaskId });
        Assert.Equal("Sample Project", all.Configs.Single(c => c.Name == "VITE_APP_TITLE").Value);
        Assert.Null(all.Configs.Single(c => c.Name == "ApiKey").Value);

        // An env setting is edited in react-app/.env with the value quoted. An app setting is
        // added under AppConfiguration in appsettings.json and to the AppConfiguration class.
        var env = await Call<OperationResultDto>("UpdateConfigAsync", new UpdateConfigRequestDto { ProjectId = Guid.Parse(ProjectId), Name = "VITE_APP_TITLE", Type = ConfigType.EnvSettings, Value = "My Sample", Operation = ConfigDiffOperation.EditConfig, TaskId = Guid.Parse(TaskId) });
        var appSetting = await Call<OperationResultDto>("UpdateConfigAsync", new UpdateConfigRequestDto { ProjectId = Guid.Parse(ProjectId), Name = "MaxItems", Type = ConfigType.AppSettings, Value = "25", Operation = ConfigDiffOperation.AddConfig });

        Assert.True(env.Success && appSetting.Success, $"{env.Message} {appSetting.Message}");
        Assert.Contains("VITE_APP_TITLE=\"My Sample\"", Read("react-app/.env"));
        Assert.Equal("25", JsonNode.Parse(Read("Services/App.Api/appsettings.json"))!["AppConfiguration"]!["MaxItems"]!.GetValue<string>());
        Assert.Contains("MaxItems", Read("Services/App.Api/AppConfiguration.cs"));
        // Read again, the title comes back as written to .env, quotes included.
        var overlaid = await Call<GetAllConfigsResponseDto>("GetAllConfigsAsync", new GetAllConfigsRequestDto { ProjectId = Guid.Parse(ProjectId), TaskId = TaskId });
        Assert.Equal("\"My Sample\"", overlaid.Configs.Single(c => c.Name == "VITE_APP_TITLE").Value);
    }

    [Fact]
    public async Task InitiateChat_OpensACodingThreadAndLinksItToTheTask()
    {
        var chat = await Call<InitiateChatResponseDto>("InitiateChat", new InitiateCodingChatDto { ProjectName = P, ProjectId = Guid.Parse(ProjectId), TaskId = Guid.Parse(TaskId) });

        Assert.True(Guid.TryParse(chat.ThreadId, out var threadId));
        // The cloud task's ImplementationThreads must contain the returned thread id.
        var task = await Cloud("TaskManager", "GetTask", new { ProjectId, TaskId });
        Assert.Contains(task["ImplementationThreads"]!.AsArray(), t => t!["ThreadId"]!.GetValue<Guid>() == threadId);
    }

    [Fact]
    public async Task UploadAttachments_WritesFilesAndRefusesNamesThatExist()
    {
        // The content is the Base64 of the four bytes of "logo".
        var upload = new UploadAttachmentsRequestDto { ProjectName = P, TargetDirectory = "react-app/src", Files = [new() { FileName = "logo.txt", Base64Content = Convert.ToBase64String("logo"u8.ToArray()) }] };

        var first = await Call<OperationResultDto>("UploadAttachments", upload);
        // Uploading the same name a second time is refused, and the first file stays.
        var again = await Call<OperationResultDto>("UploadAttachments", upload);

        Assert.True(first.Success, first.Message);
        Assert.Equal("logo", Read("react-app/src/logo.txt"));
        Assert.False(again.Success);
    }

    [Fact]
    public async Task Packages_AreSearchedOnThisMachineAndAdded()
    {
        // The search finds packages in the NuGet packages folder under Home, so a hand-written
        // nuspec there makes Sample.Widgets appear.
        var nuspec = Path.Combine(app.Home, ".nuget", "packages", "sample.widgets", "1.2.0", "sample.widgets.nuspec");
        Directory.CreateDirectory(Path.GetDirectoryName(nuspec)!);
        File.WriteAllText(nuspec, "<package><metadata><id>Sample.Widgets</id><version>1.2.0</version><authors>Ride</authors><description>Widgets for samples</description></metadata></package>");

        // Both words must match, in either order and case.
        var nuget = await Call<NugetPackageSearchResultDto>("SearchNugetPackages", new NugetPackageSearchRequestDto { Query = "widgets sample" });
        var npm = await Call<NpmPackageSearchResultDto>("SearchNpmPackages", new NpmPackageSearchRequestDto { Query = "semver", MaxVersionsPerPackage = 3 });
        var addNuget = await Call<AddNugetPackageResultDto>("AddNugetPackage", new AddNugetPackageRequestDto { ProjectName = P, PackageId = "Sample.Widgets", Version = "1.2.0" });

        Assert.Equal(("Sample.Widgets", "1.2.0", "Ride"), (nuget.Results.Single().Id, nuget.Results[0].Version, nuget.Results[0].Authors));
        Assert.Contains(npm.Results, p => p.Name == "semver" && p.Versions.Count > 0);
        Assert.True(addNuget.Success, addNuget.Message);
        Assert.Contains("<PackageReference Include=\"Sample.Widgets\" Version=\"1.2.0\"", File.ReadAllText(addNuget.CsprojPath));

        var semver = npm.Results.Single(p => p.Name == "semver");
        // Adding the npm package both records the version in package.json and installs it into
        // node_modules.
        var addNpm = await Call<AddNpmPackageResultDto>("AddNpmPackage", new AddNpmPackageRequestDto { ProjectName = P, PackageName = "semver", Version = semver.Version });
        Assert.True(addNpm.Success, addNpm.Message + addNpm.InstallLog);
        // TrimStart('^') lets a caret range still compare equal to the searched version.
        Assert.Equal(semver.Version, JsonNode.Parse(Read("react-app/package.json"))!["dependencies"]!["semver"]!.GetValue<string>().TrimStart('^'));
        Assert.True(File.Exists(Path.Combine(root, "react-app/node_modules/semver/package.json")));
    }

    // The rules the jobs rest on.

    [Fact]
    public async Task Diffs_AddToAnEmptyFileInsertWithoutContextAndRefuseStaleHunks()
    {
        // Empty file: hunk -0,0 +1,2 adds two lines with no context.
        File.WriteAllText(Path.Combine(root, "react-app/src/stores/empty.ts"), "");
        var intoEmpty = await Call<UpdateFileResponseDto>("UpdateFile", new UpdateFileRequestDto { ProjectName = P, RelativeFilePath = "react-app/src/stores/empty.ts", UnifiedDiff = "@@ -0,0 +1,2 @@\n+export const a = 1;\n+export const b = 2;\n" });
        var insertOnly = await Call<UpdateFileResponseDto>("UpdateFile", new UpdateFileRequestDto { ProjectName = P, RelativeFilePath = "react-app/src/stores/empty.ts", UnifiedDiff = "@@ -1,0 +2,1 @@\n+export const between = 0;\n" });
        var before = Read("react-app/src/views/HomeView.tsx");
        // The removed line is not in HomeView.tsx, so the hunk is stale and the file must stay as
        // it was.
        var stale = await Call<UpdateFileResponseDto>("UpdateFile", new UpdateFileRequestDto { ProjectName = P, RelativeFilePath = "react-app/src/views/HomeView.tsx", UnifiedDiff = "@@ -1,1 +1,1 @@\n-import { nothing } from \"nowhere\";\n+x\n" });

        Assert.True(intoEmpty.Success && insertOnly.Success, $"{intoEmpty.Message} {insertOnly.Message}");
        Assert.Equal("export const a = 1;\nexport const between = 0;\nexport const b = 2;\n", Read("react-app/src/stores/empty.ts"));
        Assert.False(stale.Success);
        Assert.Equal(before, Read("react-app/src/views/HomeView.tsx"));

        // deleted lines that begin with "-- " (SQL comments) are lines of the hunk, not the next file's header
        File.WriteAllText(Path.Combine(root, "seed.sql"), "-- users\ninsert into users values (1);\n-- projects\n");
        // Hunk -1,3 +1,1 has two deletions around one context line, which leaves just the insert
        // statement.
        var sql = await Call<UpdateFileResponseDto>("UpdateFile", new UpdateFileRequestDto { ProjectName = P, RelativeFilePath = "seed.sql", UnifiedDiff = "@@ -1,3 +1,1 @@\n--- users\n insert into users values (1);\n--- projects\n" });
        Assert.True(sql.Success, sql.Message);
        Assert.Equal("insert into users values (1);\n", Read("seed.sql"));
    }

    [Fact]
    public async Task PathsOutsideTheProject_AreRefused()
    {
        // Adding a file through ../.. in a batch must fail, and nothing is written in Home.
        var batch = await Call<BatchedRepoFsResponseDto>("BatchedRepoFs", new BatchedRepoFsRequestDto
        {
            ProjectName = P,
            Operations = [new() { Operation = BatchedRepoFsOperation.AddFile, Args = new() { FilePath = "../../escaped.txt", NewContent = "x" } }]
        });
        var upload = await Call<OperationResultDto>("UploadAttachments", new UploadAttachmentsRequestDto { ProjectName = P, TargetDirectory = "../..", Files = [new() { FileName = "escaped.txt", Base64Content = "eA==" }] });
        // A tree request at ../.. is answered from inside the project, so its tree still holds
        // Services.sln.
        var tree = await Call<FileTreeDirectoryDto>("GetProjectFileTreeAtAsync", new GetProjectFileTreeAtRequestDto { ProjectName = P, BaseDirectory = "../.." });

        Assert.False(batch.Success);
        Assert.False(upload.Success);
        Assert.False(File.Exists(Path.Combine(app.Home, "escaped.txt")));
        Assert.Contains(Files(tree), f => f.Name == "Services.sln");
    }

    [Fact]
    public async Task Search_SkipsBuildOutputDependenciesAndOtherFileKinds_AndPackagesNeedEveryWord()
    {
        // The same marker is placed in node_modules, in obj and in a Markdown file, and all three
        // must be skipped.
        foreach (var path in new[] { "react-app/node_modules/lib/index.js", "Services/App.Api/obj/Generated.cs", "react-app/src/notes.md" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            File.WriteAllText(Path.Combine(root, path), "const zebraMarker = 1;\n");
        }
        // Only this .ts file should match, found despite its upper-case spelling.
        File.WriteAllText(Path.Combine(root, "react-app/src/zebra.ts"), "const ZEBRAMARKER = 2;\n");

        var found = await Call<FullTextSearchResponseDto>("FullTextSearch", new FullTextSearchRequestDto { ProjectName = P, Query = "zebramarker" });
        // A word that matches nothing empties the result, even next to another search word.
        var packages = await Call<NugetPackageSearchResultDto>("SearchNugetPackages", new NugetPackageSearchRequestDto { Query = "coverlet nosuchword" });

        // Backslashes are normalized so the path check also holds for Windows separators.
        Assert.Equal("react-app/src/zebra.ts", Assert.Single(found.Results).FilePath.Replace('\\', '/'));
        Assert.Empty(packages.Results);
    }

    private async Task<JsonObject> Cloud(string manager, string method, object payload)
    {
        // Posts the invoke envelope straight to the cloud stub with default JSON options,
        // authorized with the fixture's token.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/invoke") { Content = System.Net.Http.Json.JsonContent.Create(new { ManagerName = manager, MethodName = method, Parameters = new[] { payload } }, options: new System.Text.Json.JsonSerializerOptions()) };
        request.Headers.Authorization = new("Bearer", AppFixture.Token());
        var response = await app.Stub.SendAsync(request);
        // The reply is parsed as a JSON object, whose fields the callers read by name.
        return (JsonNode.Parse(await response.Content.ReadAsStringAsync()) as JsonObject)!;
    }
}
