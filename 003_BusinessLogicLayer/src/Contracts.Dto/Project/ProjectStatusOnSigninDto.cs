/*
 * Holds one project's identifier and name with a boolean IsCloned flag.
 */
using System;

namespace Contracts.Dto
{
    public class ProjectStatusOnSigninDto
    {
        public Guid ProjectId { get; set; }
        public string ProjectName { get; set; } = string.Empty;
        public bool IsCloned { get; set; }
    }
}
