using System.Collections.Generic;

namespace CALLANIA.Enterprise.Security.Dal
{
    /// <summary>
    /// An application in the SQL authorization store.
    /// </summary>
    public interface ISqlApplication
    {
        string Name { get; set; }
        string Description { get; set; }
        string ApplicationID { get; set; }
        List<SqlOperation> Operations { get; }
        SqlRole CreateRole(string roleName, string description);
    }
}
