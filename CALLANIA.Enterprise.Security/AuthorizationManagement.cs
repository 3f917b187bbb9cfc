using System.Web;
using System.Web.Security;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Represents authorization management.
    /// </summary>
    public class AuthorizationManagement
    {
    }
}
