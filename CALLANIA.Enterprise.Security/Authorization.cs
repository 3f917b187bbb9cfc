using System.Web;
using System.Web.Security;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Represents application authorization manager.
    /// </summary>
    public class Authorization
    {
    }
}
