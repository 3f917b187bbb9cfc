namespace CALLANIA.Enterprise.Security.Enums
{
    /// <summary>
    /// Kinds of credentials used to bind to a directory.
    /// </summary>
    public enum CredentialsType
    {
        Windows,
        NonWindows
    }
}
