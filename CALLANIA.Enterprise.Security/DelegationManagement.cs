using System.Web;
using System.Web.Security;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Represents delegation management.
    /// </summary>
    public class DelegationManagement
    {
    }
}
