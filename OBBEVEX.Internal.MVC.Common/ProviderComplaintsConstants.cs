/*
 * Builds absolute redirect URLs by putting a host, chosen from the PROD connection string, in
 * front of fixed relative paths.
 */
using System.Configuration;

namespace OBBEVEX.Internal.MVC.Common
{
    public class ProviderComplaintsConstants
    {
        string GatewayPath= "/UI/CALLANIA.Saap.Gateway.UI/Home.mvc/ListApplications";
        string CALLANIAAdmin = "/CALLANIAAdmin/CALLANIAUserAdminGateway.aspx";
        string LogOffPath= "/UI/CALLANIA.Saap.Gateway.UI/Account.mvc/LogOff";
 

        /// <summary>
        /// URLType 1 and 3 replace the passed domain with GetDomain's result, while 2 uses the
        /// caller's domain, and any other value yields an empty string. When GetDomain returns
        /// null, the concatenation gives only the relative path.
        /// </summary>
        public string BuildRedirectURL(string domain, int URLType)
        {
            //1 GATEWAY
            //2 CALLANIAAdmin
            //3 LogOff
            switch (URLType)
            {
                case 1:
                    domain = GetDomain();
                    return (domain + GatewayPath);
                case 2:
                    return (domain + CALLANIAAdmin);
                case 3:
                    domain = GetDomain();
                    return (domain + LogOffPath);
                default:
                    return string.Empty;
            }
        }

        protected string GetDomain()
        {
            string domainQA = "https://gatewayqa.example";
            string domainProd = "https://gateway.example";
            try
            {
                if (System.Configuration.ConfigurationManager.ConnectionStrings["PROD"] != null)
                {
                    // Drops the first 12 characters and keeps the text before the first dot. A
                    // connection string shorter than 12 characters, or one with only dots after
                    // them, throws and is handled by the catch.
                    string databaseserver = System.Configuration.ConfigurationManager.ConnectionStrings["PROD"].ConnectionString.Substring(12)
                        .Split(new char[] { '.' }, System.StringSplitOptions.RemoveEmptyEntries)[0];
                    if (databaseserver == "APPSQA")
                        return domainQA;
                    else
                        return domainProd;
                }
                // Without a PROD connection string no host is chosen.
                return null;
            }
            catch (System.Exception ex)
            {
                ErrorLog.Write(ex.ToString(), "DAL- GetConnection", "None");
                return null;
            }

        }
    }
}
