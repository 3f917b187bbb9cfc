namespace CALLANIA.Enterprise.Security.Dal
{
    /// <summary>
    /// The SQL authorization store.
    /// </summary>
    public interface ISqlAuthorizationStore
    {
    }
}
