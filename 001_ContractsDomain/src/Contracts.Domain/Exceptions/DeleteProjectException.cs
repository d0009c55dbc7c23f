namespace Contracts.Domain.Exceptions;

/// <summary>Deleting a project could not go on (its cloud record or provisioning info is missing).</summary>
public class DeleteProjectException(string message) : Exception(message);
