namespace App.ServiceInvoker.Attributes
{
    /// <summary>
    /// The method needs a signed-in user; the invoker hands it to <see cref="Interfaces.IAuthHandler.ValidateAccess"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RequireAuthenticatedAttribute : Attribute
    {
    }

    /// <summary>
    /// The method answers only calls that carry the header X-RIDE-Internal-Call: true.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class InternalOnlyAttribute : Attribute
    {
    }
}
