using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Domain.Logic.CSharp;

namespace App.Local.Accessors;

public partial class RoslynProjectAccessor
{
    /// <summary>
    /// The architecture model of the open solution: each service's managers, engines, accessors and utilities (the classes in
    /// its Managers/Engines/Accessors/Utilities folders), and the contracts and enums of Contracts.Domain and Contracts.Dto.
    /// </summary>
    public async Task<ArchitectureModel> BuildArchitectureModelAsync(GlobalSystemContext global)
    {
        var model = new ArchitectureModel();

        foreach (var service in global.Services)
        {
            // Blank folder settings are dropped. The trailing separator stops a sibling folder
            // from matching by prefix: ".../Managers/" does not match ".../ManagersOld/x.cs".
            var folders = new[] { service.ManagersRelative, service.EnginesRelative, service.AccessorsRelative, service.UtilitiesRelative }
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(f => global.FullPath(f) + Path.DirectorySeparatorChar)
                .ToList();

            foreach (var file in await GetAllProjectFilesByPathAsync(service.GetCsprojFullPath(global)))
            {
                // Only files under one of the four folders are kept. Which list a class goes into
                // is decided by its name suffix in ClassifyClass, not by which folder it is in.
                if (!folders.Any(f => Path.GetFullPath(file.FilePath).StartsWith(f, StringComparison.OrdinalIgnoreCase)))
                    continue;
                foreach (var csClass in file.Classes)
                    ClassifyClass(csClass, model, service.Name);
            }
        }

        // Domain contracts are added before DTO contracts, which fixes their order in
        // model.Contracts.
        await AddContractsAsync(model, global.GetDomainProjFullPath(), isDto: false);
        await AddContractsAsync(model, global.GetDtoProjFullPath(), isDto: true);
        return model;
    }

    /// <summary>
    /// Adds every class in the project as a contract, and every enum in it to model.Enums. An
    /// unknown project path adds nothing.
    /// </summary>
    private async Task AddContractsAsync(ArchitectureModel model, string csprojPath, bool isDto)
    {
        foreach (var file in await GetAllProjectFilesByPathAsync(csprojPath))
        {
            // Separators are normalized so both path styles split the same way. Any path segment
            // equal to "Database", including folders above the project, marks the file's classes
            // as Database contracts.
            var segments = file.FilePath.Replace('\\', '/').Split('/');
            var kind = isDto ? ContractKind.Dto : segments.Contains("Database") ? ContractKind.Database : ContractKind.Logic;

            foreach (var csClass in file.Classes)
                model.Contracts.Add(new Contract { Kind = kind, Class = ConvertCSharpClassToClass(csClass) });

            foreach (var csEnum in file.Enums)
                model.Enums.Add(new Contracts.Domain.Logic.Enum { Name = csEnum.Name, Members = csEnum.Members, FilePath = csEnum.FilePath });
        }
    }
}
