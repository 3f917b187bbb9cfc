/*
 * Declares lookups returning ExtranetMembershipUser, with or without a given user name, plus two
 * parameterless string accessors.
 */
using CALLANIA.Enterprise.Security;

namespace OBBEVEX.Internal.MVC.Interfaces
{
    public interface IMembershipService
    {
        ExtranetMembershipUser GetUser();
        ExtranetMembershipUser GetUser(string userName);
        string GetUserSid();
        string GetUserName();
    }
}
