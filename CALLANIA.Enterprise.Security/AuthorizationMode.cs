namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// How the authorization provider resolves the user it checks.
    /// </summary>
    public enum AuthorizationMode
    {
        /// <summary>
        /// The identifier is checked as given.
        /// </summary>
        Identifier,
        /// <summary>
        /// The current user must be resolvable from the membership provider.
        /// </summary>
        UserName
    }
}
