/*
 * Records where a user's project keeps its parts as paths relative to one root, and turns them
 * into absolute paths. Every Get...FullPath method goes through FullPath, so changing RootDir
 * moves all of them; ServiceContext resolves its csproj through the same GlobalSystemContext.
 */
namespace Contracts.Domain.Logic.CodeSystemContext
{
    /// <summary>
    /// The layout of a user's project: where its solution, contracts, services and React app are, relative to RootDir ('/'-separated).
    /// </summary>
    public class GlobalSystemContext
    {
        /// <summary>
        /// RootDir is the only required value; every relative path starts empty.
        /// </summary>
        public GlobalSystemContext(string rootDir)
        {
            RootDir = rootDir;
        }

        public string RootDir { get; set; }
        public string SolutionRelative { get; set; } = string.Empty;
        public string ContractsDomainProjRelative { get; set; } = string.Empty;
        public string ContractsDtoProjRelative { get; set; } = string.Empty;
        /// <summary>
        /// Derived from the domain csproj path: "Contracts/Domain/Domain.csproj" gives
        /// "Contracts/Domain", and backslashes become '/'; when GetDirectoryName returns null the
        /// result is empty.
        /// </summary>
        public string ContractsDomainDirRelative => Path.GetDirectoryName(ContractsDomainProjRelative)?.Replace('\\', '/') ?? string.Empty;
        public string EnumsDirRelative { get; set; } = string.Empty;
        public string DtosDirRelative { get; set; } = string.Empty;
        public string LogicDirRelative { get; set; } = string.Empty;
        public string DatabaseDirRelative { get; set; } = string.Empty;
        public string ReactRootRelative { get; set; } = string.Empty;
        public string TsOutputRelative { get; set; } = string.Empty;
        public string ReactViewsRelative { get; set; } = string.Empty;
        public string ReactStoresRelative { get; set; } = string.Empty;
        public string ReactComponentsRelative { get; set; } = string.Empty;
        public List<ServiceContext> Services { get; set; } = new();

        public string GetSolutionFullPath() => FullPath(SolutionRelative);
        public string GetDomainProjFullPath() => FullPath(ContractsDomainProjRelative);
        public string GetDtoProjFullPath() => FullPath(ContractsDtoProjRelative);
        public string GetTsOutputDir() => FullPath(TsOutputRelative);

        /// <summary>
        /// Combines, then normalizes: RootDir "/work/app" and "Services/../react-app" give
        /// "/work/app/react-app". A rooted argument replaces RootDir entirely under Path.Combine.
        /// </summary>
        public string FullPath(string relative) => Path.GetFullPath(Path.Combine(RootDir, relative));
    }

    /// <summary>
    /// One backend service of a user's project (e.g. Services/App.Api) and its folders.
    /// </summary>
    public class ServiceContext
    {
        public ServiceContext(string name, string csProjRelative)
        {
            Name = name;
            CsProjRelative = csProjRelative;
        }

        public string Name { get; set; }
        public string CsProjRelative { get; set; }
        public string ManagersRelative { get; set; } = string.Empty;
        public string EnginesRelative { get; set; } = string.Empty;
        public string AccessorsRelative { get; set; } = string.Empty;
        public string UtilitiesRelative { get; set; } = string.Empty;

        /// <summary>
        /// Needs the owning GlobalSystemContext, since a service stores no root of its own.
        /// </summary>
        public string GetCsprojFullPath(GlobalSystemContext global) => global.FullPath(CsProjRelative);
    }
}
