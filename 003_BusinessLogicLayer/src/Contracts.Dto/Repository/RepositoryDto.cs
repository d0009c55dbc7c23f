/*
 * Describes a repository: a long id, name, description, a user identifier and a local root path.
 */
using System;

namespace Contracts.Dto
{
    public class RepositoryDto
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid UserId { get; set; }
        public string LocalRootPath { get; set; }
    }
}
