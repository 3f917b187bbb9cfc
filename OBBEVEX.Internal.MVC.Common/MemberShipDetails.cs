using System;
using OBBEVEX.Internal.MVC.Interfaces;
using CALLANIA.Enterprise.Security;


namespace OBBEVEX.Internal.MVC.Common
{
    public class MemberShipDetails : IMembershipService
    {
        /// <summary>
        /// Returns null instead of throwing when the lookup fails, after logging the exception and
        /// any inner exception.
        /// </summary>
        public ExtranetMembershipUser GetUser()
        {
            try
            {
               return FactoryMembership.GetUser();
            }
            catch (Exception ex)
            {
                ErrorLog.Write(ex.ToString()+ "Inner exception: --> " + (ex.InnerException != null ? ex.InnerException.ToString() : string.Empty) + "Error logged when call made to ExtranetMembershipUser: (ExtranetMembershipUser)Membership.GetUser() ", "OBBEVEX.Internal.MVC.Common- MemberShipDetails");
                return null;
            }
        }

        public ExtranetMembershipUser GetUser(string userName)
        {
            return FactoryMembership.GetUser(userName);
        }

        /// <summary>
        /// Returns an empty string when GetUser finds no user.
        /// </summary>
        public string GetUserSid()
        {
            var user = this.GetUser();
            if (user == null)
            {
                return string.Empty;
            }

            // Falls back to the base membership key when the ProviderUserKeyQUAVETEC key is absent.
            if (user.ProviderUserKeyQUAVETEC == null)
            {
                return user.ProviderUserKey.ToString();
            }
            else
            {
                return user.ProviderUserKeyQUAVETEC.ToString();
            }
        }

        public string GetUserName()
        {
            var user = this.GetUser();
            if (user == null)
            {
                return string.Empty;
            }

            // Prefers the base membership user name and uses UserNameQUAVETEC only when that name is
            // null.
            if (user.UserName == null)
            {
                return user.UserNameQUAVETEC;
            }
            else
            {
                return user.UserName;
            }
        }
    }
}
