namespace CALLANIA.Enterprise.Security.Enums
{
    /// <summary>
    /// Kinds of directory a provider connects to.
    /// </summary>
    public enum DirectoryType
    {
        AD,
        ADAM
    }
}
