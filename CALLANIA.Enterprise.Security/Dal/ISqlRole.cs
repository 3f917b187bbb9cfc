namespace CALLANIA.Enterprise.Security.Dal
{
    /// <summary>
    /// A role in the SQL authorization store.
    /// </summary>
    public interface ISqlRole
    {
        string Name { get; set; }
    }
}
