namespace Contracts.Domain.Database
{
    /// <summary>
    /// Base of every stored entity: its identity.
    /// </summary>
    public abstract class BaseEntity
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }
}
