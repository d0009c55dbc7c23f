/*
 * Refers to a task by identifier and name only.
 */
using System;
using Contracts.Domain;

namespace Contracts.Dto
{
    public class SimpleTaskReferenceDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
