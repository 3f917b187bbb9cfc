namespace CALLANIA.Enterprise.Security.Enums
{
    /// <summary>
    /// Directory group types, with Active Directory's groupType values.
    /// </summary>
    public enum GroupType
    {
        GlobalSecurity = unchecked((int)0x80000002)
    }
}
