/*
 * Holds membership, QUAVETEC and matching fields for one user as a serializable record, and looks
 * up the matching CALLANIA user id for a QUAVETECConnectUser. The claims constructor captures the
 * user id and email claims. GetUser then passes both to the GetCALLANIAUserDetailByQUAVETECUser
 * stored procedure through a DBManager on the AspNetSQLProvider connection, returning the first
 * row's id or an empty string.
 */
using DataAccessHandler;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;

namespace CALLANIA.Enterprise.Security
{
    [Serializable]
    public class ExtranetMemberShipQUAVETECUser
    {
        public virtual DateTime LastPasswordChangedDate { get; }
        public virtual DateTime LastActivityDate { get; set; }
        public virtual DateTime LastLoginDate { get; set; }
        public virtual bool IsApproved { get; set; }
        public virtual string Comment { get; set; }
        public virtual string ProviderName { get; set; }
        public virtual bool IsOnline { get; set; }
        public virtual string UserName { get; set; }
        public virtual string Email { get; set; }
        public virtual string ProviderUserKey { get; set; }

        public virtual string QUAVETEC_FullName { get; set; }
        public virtual string QUAVETEC_Username { get; set; }
        public virtual string QUAVETEC_Email { get; set; }
        public virtual string QUAVETEC_Number { get; set; }
        public virtual string QUAVETEC_Phonenumber { get; set; }
        public virtual bool QUAVETEC_IsMatched { get; set; }
        public virtual bool IsActive { get; set; }
        public virtual DateTime QUAVETEC_CreatedDate { get; set; }
        public virtual DateTime QUAVETEC_UpdatedDate { get; set; }

        public virtual string SF_User_ID { get; set; }
        public virtual string Matching_Type_Status { get; set; }
        public virtual string First_Name { get; set; }
        public virtual string Last_Name { get; set; }
        public virtual int Merge_From_ID { get; set; }
        public virtual int Matching_Type_ID { get; set; }

        public virtual bool IsDomainUserQUAVETEC { get; set; }

        public ExtranetMemberShipQUAVETECUser(QUAVETECConnectUser userConnect)
        {
            // OAKSId takes the first claim whose type is exactly "userid", and emailAddress the
            // first whose type contains "emailaddress", so longer claim type URIs also match. Each
            // stays null when no claim qualifies.
            OAKSId = userConnect.Claims.Where(t => t.Type == "userid").FirstOrDefault()?.Value;
            emailAddress = userConnect.Claims.Where(t => t.Type.Contains("emailaddress")).FirstOrDefault()?.Value;
        }

        public ExtranetMemberShipQUAVETECUser()
        {
        }

        /// <summary>
        /// Returns a new empty instance; none of this instance's values are copied.
        /// </summary>
        public ExtranetMemberShipQUAVETECUser CreateClass()
        {
            return new ExtranetMemberShipQUAVETECUser();
        }

        internal DBManager dbLocal;
        string OAKSId;
        string emailAddress;

        public string GetUser()
        {
            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];

            // The manager is kept in dbLocal and disposed when the using block ends.
            dbLocal = new DBManager("AspNetSQLProvider");
            using (DBManager dbManager = dbLocal)
            {
                List<IDbDataParameter> spParam = new List<IDbDataParameter>();
                // Both lookup values are sent as string parameters of size 256 taken from the
                // constructor's claims.
                spParam.Add(dbManager.CreateParameter("@UserEmail", 256, emailAddress, DbType.String));
                spParam.Add(dbManager.CreateParameter("@OAKSId", 256, OAKSId, DbType.String));

                try
                {
                    DataTable dt = dbManager.GetDataTableNew("[GetCALLANIAUserDetailByQUAVETECUser]", CommandType.StoredProcedure, spParam.ToArray());
                    // Only the first row is used, and its CALLANIA_User_ID is returned as text.
                    // When there are no rows, control falls through to the empty string.
                    foreach (DataRow item in dt.Rows)
                    {
                        return item["CALLANIA_User_ID"].ToString();
                    }
                }
                catch (Exception)
                {
                    // On failure, the current shared connection is closed if still open, and then
                    // the original exception is rethrown with its stack trace intact.
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                    {
                        dbManager.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return string.Empty;
        }
    }
}
