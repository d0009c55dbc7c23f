/*
 * Holds the architecture model and renders it as indented text: one block per service listing its
 * managers, engines, accessors and utilities, then one line each for contracts, enums, views,
 * components and stores. Service names compare without regard to case, so "Api" and "api" are one
 * key.
 */
using System.Text;

namespace Contracts.Domain.Logic.CodeSystemContext
{
    /// <summary>
    /// The architecture of a user's project: per service its managers, engines, accessors and utilities,
    /// and the contracts, enums and frontend parts.
    /// </summary>
    public class ArchitectureModel
    {
        public Dictionary<string, ServiceArchitecture> Services { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<Contract> Contracts { get; set; } = new();
        public List<Enum> Enums { get; set; } = new();
        public List<View> Views { get; set; } = new();
        public List<Component> Components { get; set; } = new();
        public List<Store> Stores { get; set; } = new();

        /// <summary>
        /// Example: a service Api with managers OrderManager and UserManager and nothing else
        /// yields "Service Api:" then "  Managers: OrderManager, UserManager"; empty groups add no
        /// line.
        /// </summary>
        public string BuildArchitectureOverview()
        {
            var sb = new StringBuilder();
            foreach (var (name, service) in Services)
            {
                sb.AppendLine($"Service {name}:");
                AppendParts(sb, "Managers", service.Managers.Select(m => m.Class?.Name));
                AppendParts(sb, "Engines", service.Engines.Select(e => e.Class?.Name));
                AppendParts(sb, "Accessors", service.Accessors.Select(a => a.Class?.Name));
                AppendParts(sb, "Utilities", service.Utilities.Select(u => u.Class?.Name));
            }
            // Each contract prints as its name with the kind in parentheses, e.g. "UserDto (Dto)".
            AppendParts(sb, "Contracts", Contracts.Select(c => $"{c.Class?.Name} ({c.Kind})"));
            AppendParts(sb, "Enums", Enums.Select(e => e.Name));
            AppendParts(sb, "Views", Views.Select(v => v.Name));
            AppendParts(sb, "Components", Components.Select(c => c.Name));
            AppendParts(sb, "Stores", Stores.Select(s => s.Name));
            return sb.ToString();
        }

        private static void AppendParts(StringBuilder sb, string title, IEnumerable<string?> names)
        {
            // Drops null and empty names, which Class?.Name yields for wrappers without a Class.
            var list = names.Where(n => !string.IsNullOrEmpty(n)).ToList();
            if (list.Count > 0) sb.AppendLine($"  {title}: {string.Join(", ", list)}");
        }
    }

    public class ServiceArchitecture
    {
        public List<Manager> Managers { get; set; } = new();
        public List<Engine> Engines { get; set; } = new();
        public List<Accessor> Accessors { get; set; } = new();
        public List<Utility> Utilities { get; set; } = new();
    }
}
