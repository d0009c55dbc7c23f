/*
 * Parses a project's C# and TypeScript sources into one composed semantic architecture model and
 * answers queries about it. Each public method resolves the project root from the request, takes
 * the model from a process-wide cache or builds it by parsing both languages and composing the
 * results, then derives its answer. The answers include the full model as DTOs, a graph of
 * database entities, summaries, artifact source text and flattened call stacks. The cache is
 * static, so every instance shares models keyed by root path until a request with Refresh rebuilds
 * one.
 */
using System.Collections.Concurrent;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.Helpers;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Logic.SemanticModel;
using Contracts.Dto;
using Services.App.Local.Engines;
using Services.Contracts.Dto;
using Services.Contracts.Dto.Architecture;

namespace Services.App.Local.Managers;

public class SemanticModelManager : IManagerService
{
    private readonly CSharpParsingAccessor      _csharpAccessor;
    private readonly TypeScriptParsingEngine    _typescriptEngine;
    private readonly SemanticCompositionEngine  _compositionEngine;
    private readonly FileSystemAccessor         _fileSystemAccessor;
    private readonly CallStackEngine            _callStackEngine;

    /// <summary>
    /// Static, so a model parsed by one instance is reused by every other; keyed by the resolved
    /// root path, not the project name, and entries are only ever replaced, never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemanticArchitectureModel> _semanticModelCache = new();

    public SemanticModelManager(
        CSharpParsingAccessor     csharpAccessor,
        TypeScriptParsingEngine   typescriptEngine,
        SemanticCompositionEngine compositionEngine,
        FileSystemAccessor        fileSystemAccessor,
        CallStackEngine           callStackEngine)
    {
        _csharpAccessor     = csharpAccessor;
        _typescriptEngine   = typescriptEngine;
        _compositionEngine  = compositionEngine;
        _fileSystemAccessor = fileSystemAccessor;
        _callStackEngine    = callStackEngine;
    }

    #region Parsing Methods

    [RequireAuthenticated]
    public async Task<ParseCodebaseResponseDto> ParseCodebase(ParseCodebaseRequestDto request)
    {
        // The resolved root is both the parse location and the cache key, so two project names
        // resolving to one root share a model.
        var rootPath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        // Refresh forces a rebuild even on a cache hit; without it a cached model is returned as
        // is, so later source edits stay invisible until a refreshing request arrives.
        if (request.Refresh || !_semanticModelCache.TryGetValue(rootPath, out var semanticModel))
        {
            // The C# and TypeScript parses run one after the other, each awaited, and both results
            // must exist before composition.
            var csArtifacts = await _csharpAccessor.ParseCSharpAsync(rootPath);
            var tsArtifacts = await _typescriptEngine.ParseTypeScriptAsync(rootPath);
            semanticModel = _compositionEngine.Compose(csArtifacts, tsArtifacts);
            // The indexer overwrites any existing entry; two concurrent misses for the same root
            // both parse, and the later assignment replaces the earlier model.
            _semanticModelCache[rootPath] = semanticModel;
        }

        // The full model is converted to DTOs on every call, cache hit or not.
        var modelDto = MapToDto(semanticModel);

        return new ParseCodebaseResponseDto
        {
            SemanticModel = modelDto
        };
    }

    #endregion

    [RequireAuthenticated]
    public async Task<DatabaseEntityGraphDto> GetDatabaseEntityGraph(ParseCodebaseRequestDto request)
    {
        var rootPath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        if (request.Refresh || !_semanticModelCache.TryGetValue(rootPath, out var semanticModel))
        {
            var csArtifacts = await _csharpAccessor.ParseCSharpAsync(rootPath);
            var tsArtifacts = await _typescriptEngine.ParseTypeScriptAsync(rootPath);
            semanticModel = _compositionEngine.Compose(csArtifacts, tsArtifacts);
            _semanticModelCache[rootPath] = semanticModel;
        }

        var graph = new DatabaseEntityGraphDto();
        // Keyed by name, so a node's Type is fixed by whichever pass inserts that name first.
        var nodeSet = new Dictionary<string, DatabaseEntityNodeDto>();

        // Add all database entities as nodes
        foreach (var entity in semanticModel.DatabaseEntities)
        {
            // Entities sharing a name collapse into a single node; the relationship pass below
            // still walks each of them separately.
            if (!nodeSet.ContainsKey(entity.Name))
            {
                nodeSet[entity.Name] = new DatabaseEntityNodeDto { Id = entity.Name, Name = entity.Name, Type = "DatabaseEntity" };
            }
        }
        
        // Add edges and referenced logic entity nodes
        foreach (var entity in semanticModel.DatabaseEntities)
        {
            // Only relationships whose TargetKind is exactly "DatabaseEntity" or "LogicEntity" are
            // used; any other kind adds neither a node nor an edge.
            foreach (var rel in entity.Relationships)
            {
                if (rel.TargetKind == "DatabaseEntity")
                {
                    // Add target node if it doesn't exist (it should exist, but just in case)
                    if (!nodeSet.ContainsKey(rel.TargetName))
                    {
                        nodeSet[rel.TargetName] = new DatabaseEntityNodeDto { Id = rel.TargetName, Name = rel.TargetName, Type = "DatabaseEntity" };
                    }

                    // Edges are not deduplicated: two relationships from A to B give two edges,
                    // even when the RelationshipType is the same.
                    graph.Edges.Add(new DatabaseEntityEdgeDto
                    {
                        SourceId = entity.Name,
                        TargetId = rel.TargetName,
                        RelationshipType = rel.RelationshipType
                    });
                }
                else if (rel.TargetKind == "LogicEntity")
                {
                    // Add the logic entity as a node
                    if (!nodeSet.ContainsKey(rel.TargetName))
                    {
                        // A logic entity whose name matches a database entity keeps the
                        // "DatabaseEntity" type, because the first pass already inserted that
                        // name.
                        nodeSet[rel.TargetName] = new DatabaseEntityNodeDto { Id = rel.TargetName, Name = rel.TargetName, Type = "LogicEntity" };
                    }

                    graph.Edges.Add(new DatabaseEntityEdgeDto
                    {
                        SourceId = entity.Name,
                        TargetId = rel.TargetName,
                        RelationshipType = rel.RelationshipType
                    });
                }
            }
        }

        graph.Nodes = nodeSet.Values.ToList();
        return graph;
    }

    #region Semantic Model Query Methods

    [RequireAuthenticated]
    public async Task<GetSolutionMacroSummaryResponseDto> GetSolutionMacroSummary(GetSolutionMacroSummaryRequestDto request)
    {
        var rootPath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        if (request.Refresh || !_semanticModelCache.TryGetValue(rootPath, out var semanticModel))
        {
            var csArtifacts = await _csharpAccessor.ParseCSharpAsync(rootPath);
            var tsArtifacts = await _typescriptEngine.ParseTypeScriptAsync(rootPath);
            semanticModel = _compositionEngine.Compose(csArtifacts, tsArtifacts);
            _semanticModelCache[rootPath] = semanticModel;
        }

        // The macro summary is built entirely by the composition engine from the model chosen
        // above.
        var summary = _compositionEngine.BuildSolutionMacroSummary(semanticModel);
        return summary;
    }

    [RequireAuthenticated]
    public async Task<GetArtifactMethodSummariesResponseDto> GetArtifactMethodSummaries(GetArtifactMethodSummariesRequestDto request)
    {
        var rootPath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        if (request.Refresh || !_semanticModelCache.TryGetValue(rootPath, out var semanticModel))
        {
            var csArtifacts = await _csharpAccessor.ParseCSharpAsync(rootPath);
            var tsArtifacts = await _typescriptEngine.ParseTypeScriptAsync(rootPath);
            semanticModel = _compositionEngine.Compose(csArtifacts, tsArtifacts);
            _semanticModelCache[rootPath] = semanticModel;
        }

        // Artifact type and name are passed through unchanged; matching them against the model is
        // left to the composition engine.
        var summaries = _compositionEngine.GetArtifactMethodSummaries(
            semanticModel, request.ArtifactType, request.ArtifactName);
        return summaries;
    }

    [RequireAuthenticated]
    public async Task<GetArtifactSourceResponseDto> GetArtifactSource(GetArtifactSourceRequestDto request)
    {
        var rootPath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        if (request.Refresh || !_semanticModelCache.TryGetValue(rootPath, out var semanticModel))
        {
            var csArtifacts = await _csharpAccessor.ParseCSharpAsync(rootPath);
            var tsArtifacts = await _typescriptEngine.ParseTypeScriptAsync(rootPath);
            semanticModel = _compositionEngine.Compose(csArtifacts, tsArtifacts);
            _semanticModelCache[rootPath] = semanticModel;
        }

        var sourceDetails = _compositionEngine.GetArtifactSource(
            semanticModel, request.ArtifactType, request.ArtifactName);
        return sourceDetails;
    }

    #endregion

    #region Call Stack Methods

    [RequireAuthenticated]
    public async Task<SemanticCallStackDto> GetCallStackForManagerMethod(CallStackRequestDto request)
    {
        var rootPath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
        
        // No Refresh check here: a cached model is always reused, and parsing happens only when
        // the root has no cache entry yet.
        if (!_semanticModelCache.TryGetValue(rootPath, out var semanticModel))
        {
            var csArtifacts = await _csharpAccessor.ParseCSharpAsync(rootPath);
            var tsArtifacts = await _typescriptEngine.ParseTypeScriptAsync(rootPath);
            semanticModel = _compositionEngine.Compose(csArtifacts, tsArtifacts);
            _semanticModelCache[rootPath] = semanticModel;
        }

        var stack = _callStackEngine.ExtractCallStack(semanticModel, request.ManagerName, request.MethodName);

        // A missing manager or method surfaces as KeyNotFoundException rather than an empty DTO,
        // so callers must handle the exception.
        if (stack == null)
        {
            throw new KeyNotFoundException($"No call stack found for manager '{request.ManagerName}', method '{request.MethodName}'.");
        }

        return MapToSemanticCallStackDtoFullyClassFlattened(stack, semanticModel);
    }

    [RequireAuthenticated]
    public async Task<SemanticCallStackListDto> GetAllManagerCallStacks(CallStackProjectRequestDto request)
    {
        var rootPath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        if (!_semanticModelCache.TryGetValue(rootPath, out var semanticModel))
        {
            var csArtifacts = await _csharpAccessor.ParseCSharpAsync(rootPath);
            var tsArtifacts = await _typescriptEngine.ParseTypeScriptAsync(rootPath);
            semanticModel = _compositionEngine.Compose(csArtifacts, tsArtifacts);
            _semanticModelCache[rootPath] = semanticModel;
        }

        // Null stacks from the engine are dropped before mapping, so the list holds only stacks
        // that can be flattened.
        var stacks = _callStackEngine.ExtractAllManagerCallStacks(semanticModel)
                                     .Where(c => c != null)
                                     .ToList();
        
        return new SemanticCallStackListDto
        {
            CallStacks = stacks.Select(stack => MapToSemanticCallStackDtoFullyClassFlattened(stack, semanticModel)).ToList()
        };
    }

    /// <summary>
    /// Methods are keyed by owner name and method name only. Entries from later loops overwrite
    /// earlier ones, so an overloaded method keeps its last overload, and a utility sharing a name
    /// with a manager wins, because utilities are added last.
    /// </summary>
    private Dictionary<(string TypeName, string MethodName), SemanticMethod> BuildMethodLookup(SemanticArchitectureModel model)
    {
        var lookup = new Dictionary<(string, string), SemanticMethod>();
        foreach (var m in model.Managers)
            foreach (var method in m.Methods) lookup[(m.Name, method.Name)] = method;
        foreach (var e in model.Engines)
            foreach (var method in e.Methods) lookup[(e.Name, method.Name)] = method;
        foreach (var a in model.Accessors)
            foreach (var method in a.Methods) lookup[(a.Name, method.Name)] = method;
        foreach (var u in model.Utilities)
            foreach (var method in u.Methods) lookup[(u.Name, method.Name)] = method;
        return lookup;
    }

    private SemanticCallStackDto MapToSemanticCallStackDtoFullyClassFlattened(SemanticCallStack stack, SemanticArchitectureModel model)
    {
        // Built from the whole model, so parameter and type data can be found for any frame in the
        // stack, whatever layer it belongs to.
        var methodLookup = BuildMethodLookup(model);

        var allContracts = new HashSet<string>();
        var allInputs = new List<SemanticParameterDto>();
        var allOutputs = new List<SemanticParameterDto>();

        var flatFrames = new List<CallStackFrame>();
        // Pre-order depth-first walk: each frame is added before its children, so the root comes
        // first and grouping below keeps first-seen order.
        void TraverseFrame(CallStackFrame? frame)
        {
            if (frame == null) return;
            flatFrames.Add(frame);
            foreach (var child in frame.Children)
            {
                TraverseFrame(child);
            }
        }

        TraverseFrame(stack.RootFrame);

        // Frames group first by artifact, then by method name; a method reached along several call
        // paths yields one CallStackMethodFrameDto. For example, two frames for Engine X.Run give
        // one group X holding one method Run.
        var rootGroups = flatFrames
            .GroupBy(f => (f.ArtifactType, f.ArtifactName))
            .Select(g => new CallStackClassGroupDto
            {
                ArtifactType = g.Key.ArtifactType,
                ArtifactName = g.Key.ArtifactName,
                Methods = g.GroupBy(m => m.MethodName)
                .Select(methodGroup =>
                {
                     // When a method occurs several times, the first frame in traversal order
                     // supplies its SourceText.
                     var firstFrame = methodGroup.First();
                     
                     // ArtifactType is not part of the key, matching BuildMethodLookup, so
                     // same-named artifacts in different layers resolve to one method.
                     var key = (ArtifactName: firstFrame.ArtifactName, MethodName: firstFrame.MethodName);
                     
                     // A method absent from the lookup gets empty inputs, outputs and referenced
                     // types instead of failing; a null parameter Type becomes "".
                     var inputs = methodLookup.TryGetValue(key, out var m) 
                        ? m.Inputs.Select(p => new SemanticParameterDto { Name = p.Name, Type = p.Type ?? "" }).ToList() 
                        : new List<SemanticParameterDto>();
                     
                     var outputs = methodLookup.TryGetValue(key, out var m2)
                        ? m2.Outputs.Select(p => new SemanticParameterDto { Name = p.Name ?? "", Type = p.Type ?? "" }).ToList()
                        : new List<SemanticParameterDto>();

                     // A null ReferencedTypes on a found method is treated as an empty list.
                     var referencedTypesInMethod = methodLookup.TryGetValue(key, out var m3)
                        ? m3.ReferencedTypes?.ToList() ?? new List<string>()
                        : new List<string>();

                     // The HashSet keeps each referenced type name once across the whole stack.
                     foreach (var refType in referencedTypesInMethod)
                     {
                         allContracts.Add(refType);
                     }

                     // Totals collect every method's parameters, duplicates included;
                     // DistinctParams removes repeats when the response is built.
                     allInputs.AddRange(inputs);
                     allOutputs.AddRange(outputs);

                     return new CallStackMethodFrameDto
                     {
                         MethodName = firstFrame.MethodName,
                         SourceText = firstFrame.SourceText,
                         Inputs = inputs,   
                         Outputs = outputs,
                         ReferencedTypes = referencedTypesInMethod
                     };
                })
                .ToList()
            })
            .ToList();

        var referencedContractSource = new Dictionary<string, string>();

        foreach (var contractName in allContracts)
        {
            // The first contract with an exactly matching name is used; names with no matching
            // contract, or whose contract has empty source, get no entry.
            var contract = model.Contracts.FirstOrDefault(c => c.Name == contractName);
            if (contract != null && !string.IsNullOrEmpty(contract.SourceText))
            {
                referencedContractSource[contractName] = contract.SourceText;
            }
        }

        // The entry point is located only among groups whose ArtifactType is "Manager" and whose
        // name matches the stack's entry manager.
        var entryGroup = rootGroups.FirstOrDefault(g => g.ArtifactType == "Manager" && g.ArtifactName == stack.EntryPointManager);
        // Only the entry method's first input parameter, and on the next line its first output,
        // decide which contract is reported; if the group or method is missing the type is null.
        var inputType = entryGroup?.Methods?.FirstOrDefault(m => m.MethodName == stack.EntryPointMethod)?.Inputs?.FirstOrDefault()?.Type;
        var outputType = entryGroup?.Methods?.FirstOrDefault(m => m.MethodName == stack.EntryPointMethod)?.Outputs?.FirstOrDefault()?.Type;

        // A null or empty type skips the lookup, leaving InputContract null in the response.
        var inputContract = !string.IsNullOrEmpty(inputType)
             ? model.Contracts.FirstOrDefault(c => c.Name == inputType)
             : null;

        var outputContract = !string.IsNullOrEmpty(outputType)
             ? model.Contracts.FirstOrDefault(c => c.Name == outputType)
             : null;

        // RootGroups keep first-seen traversal order, while ReferencedContracts follows HashSet
        // enumeration order.
        return new SemanticCallStackDto
        {
            EntryPointManager = stack.EntryPointManager,
            EntryPointMethod = stack.EntryPointMethod,
            RootGroups = rootGroups,
            ReferencedContracts = allContracts.ToList(),
            Inputs = DistinctParams(allInputs),   
            Outputs = DistinctParams(allOutputs), 
            ReferencedContractSource = referencedContractSource,
            InputContract = inputContract == null ? null : new ContractSourceDto { Name = inputContract.Name, SourceCode = inputContract.SourceText },
            OutputContract = outputContract == null ? null : new ContractSourceDto { Name = outputContract.Name, SourceCode = outputContract.SourceText }
        };
    }

    /// <summary>
    /// Parameters are equal when Name and Type both match, and the first occurrence is kept. For
    /// example, ("request","Dto"), ("request","Dto") and ("id","int") reduce to ("request","Dto")
    /// and ("id","int").
    /// </summary>
    private static List<SemanticParameterDto> DistinctParams(IEnumerable<SemanticParameterDto> list)
        => list.GroupBy(p => p.Name + "|" + p.Type)
               .Select(g => g.First())
               .ToList();

    #endregion

    #region Mapping Helpers

    /// <summary>
    /// Null method, dependency and entity collections become empty lists. Stores carry only their
    /// names, utilities get no dependencies, and view and component Functions are mapped into
    /// Methods.
    /// </summary>
    private SemanticArchitectureModelDto MapToDto(SemanticArchitectureModel model) => new()
    {
        Managers = model.Managers.Select(m => new SemanticManagerDto
        {
            Name = m.Name,
            Dependencies = m.Dependencies?.ToList() ?? new List<string>(),
            Methods = m.Methods?.Select(MapSemanticMethodToDto).ToList() ?? new List<SemanticMethodDto>()
        }).ToList(),
        
        Engines = model.Engines.Select(e => new SemanticEngineDto
        {
            Name = e.Name,
            Dependencies = e.Dependencies?.ToList() ?? new List<string>(),
            Methods = e.Methods?.Select(MapSemanticMethodToDto).ToList() ?? new List<SemanticMethodDto>()
        }).ToList(),
        
        Accessors = model.Accessors.Select(a => new SemanticAccessorDto
        {
            Name = a.Name,
            Dependencies = a.Dependencies?.ToList() ?? new List<string>(),
            Methods = a.Methods?.Select(MapSemanticMethodToDto).ToList() ?? new List<SemanticMethodDto>()
        }).ToList(),
        
        Utilities = model.Utilities.Select(u => new SemanticUtilityDto
        {
            Name = u.Name,
            Methods = u.Methods?.Select(MapSemanticMethodToDto).ToList() ?? new List<SemanticMethodDto>()
        }).ToList(),
        
        Stores = model.Stores.Select(s => new SemanticStoreDto { Name = s.Name }).ToList(),
        
        Views = model.Views.Select(v => new SemanticViewComponentDto
        {
            Name = v.Name,
            Methods = v.Functions?.Select(MapSemanticMethodToDto).ToList() ?? new List<SemanticMethodDto>()
        }).ToList(),
        
        Components = model.Components.Select(c => new SemanticViewComponentDto
        {
            Name = c.Name,
            Methods = c.Functions?.Select(MapSemanticMethodToDto).ToList() ?? new List<SemanticMethodDto>()
        }).ToList(),

        DatabaseEntities = model.DatabaseEntities?.Select(MapSemanticDatabaseEntityToDto).ToList() ?? new List<SemanticDatabaseEntityDto>()
    };

    /// <summary>
    /// Null property or relationship collections on an entity map to empty lists, so every DTO list
    /// is non-null.
    /// </summary>
    private static SemanticDatabaseEntityDto MapSemanticDatabaseEntityToDto(SemanticDatabaseEntity entity) => new()
    {
        Name        = entity.Name,
        Description = entity.Description,
        Kind        = entity.Kind,
        Properties  = entity.Properties?.Select(MapSemanticDatabasePropertyToDto).ToList() ?? new List<SemanticDatabasePropertyDto>(),
        Relationships = entity.Relationships?.Select(MapDatabaseEntityRelationshipToDto).ToList() ?? new List<DatabaseEntityRelationshipDto>()
    };

    private static SemanticDatabasePropertyDto MapSemanticDatabasePropertyToDto(SemanticDatabaseProperty p) => new()
    {
        Name        = p.Name,
        TypeName    = p.TypeName,
        Description = p.Description
    };

    private static DatabaseEntityRelationshipDto MapDatabaseEntityRelationshipToDto(DatabaseEntityRelationship r) => new()
    {
        RelationshipType = r.RelationshipType,
        TargetName       = r.TargetName,
        TargetKind       = r.TargetKind
    };

    /// <summary>
    /// Only the name and called-method references are carried over; the method's inputs, outputs
    /// and referenced types are not part of this DTO.
    /// </summary>
    private static SemanticMethodDto MapSemanticMethodToDto(SemanticMethod m) => new()
    {
        Name = m.Name,
        CalledMethods = m.CalledMethods?.Select(MapMethodReferenceToDto).ToList() ?? new List<MethodReferenceDto>()
    };

    private static MethodReferenceDto MapMethodReferenceToDto(MethodReference r) => new()
    {
        OwnerType = r.OwnerType,
        OwnerName = r.OwnerName,
        MethodName = r.MethodName
    };
    #endregion
}
