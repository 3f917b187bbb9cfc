/*
 * Extends the ASP.NET MembershipUser with a Windows security identifier, directory naming data and
 * extra user fields, and bundles static helpers that call SQL Server stored procedures through
 * DBManager on the "AspNetSQLProvider" connection. The instance part keeps the SID both as a
 * SecurityIdentifier and as its binary form, so that after serialization the SID can be rebuilt on
 * demand. It also records whether Comment, Email or IsApproved were set, and it stores custom
 * name/value attributes inside the Comment text through UserAttributes. Each static helper opens
 * its own DBManager in a using block, builds named parameters and runs one stored procedure. It
 * then maps the returned rows onto ExtranetMembershipUser or ExtranetMemberShipQUAVETECUser
 * objects, or returns a numeric or boolean result. On failure most helpers close the shared
 * current connection and then either rethrow or return a fixed code or false.
 */
using System;
using System.Collections.Generic;

using System.Configuration;
using DataAccessHandler;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Web.Security;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Security.Principal;
using System.Text;



namespace CALLANIA.Enterprise.Security
{
    /// <summary>Represents a user in the Active Directory user data source.</summary>
    [System.Web.AspNetHostingPermission(System.Security.Permissions.SecurityAction.LinkDemand, Level = System.Web.AspNetHostingPermissionLevel.Minimal)]
    [System.Web.AspNetHostingPermission(System.Security.Permissions.SecurityAction.InheritanceDemand, Level = System.Web.AspNetHostingPermissionLevel.Minimal)]
    [System.Serializable()]
    public class ExtranetMembershipUser : MembershipUser
    {
        #region fields

        /// <summary>
        /// Change flags for Comment, Email and IsApproved. Every constructor except the claims one
        /// starts them at true. The internal constructors clear them when valuesAreUpdated is true,
        /// and the matching property setters set them again. They are internal, so code elsewhere
        /// in the assembly can read which values were changed after the object was built.
        /// </summary>
        internal bool commentModified;
        internal bool emailModified;
        internal bool isApprovedModified;

        /// <summary>
        /// Serializable copy of the SID. The public constructor fills it from the
        /// SecurityIdentifier, and the internal constructors take it as given. ProviderUserKey uses
        /// it to rebuild sid when sid is null.
        /// </summary>
        private readonly byte[] sidBinaryForm;
        /// <summary>
        /// Not serialized, so after deserialization it is null until ProviderUserKey recreates it
        /// from sidBinaryForm. If both are null, the key stays null.
        /// </summary>
        [NonSerialized()]
        private System.Security.Principal.SecurityIdentifier sid;
        /// <summary>
        /// Set only by the constructor that takes rdn, and exposed read-only as
        /// RelativeDistinguishedName. The other constructors leave it as the empty string, not
        /// null.
        /// </summary>
        internal string _rdn = string.Empty;
        /// <summary>
        /// Computed only in the constructor that takes objectCategory. Elsewhere it stays false
        /// unless that constructor ran.
        /// </summary>
        internal bool _isDomainUser = false;
        /// <summary>
        /// Filled from the claims constructor's "userid" claim, and emailAddress below from its
        /// first claim whose type contains "emailaddress". No other shown member writes either
        /// field.
        /// </summary>
        string OAKSId;
        string emailAddress;

        #endregion

        #region constructors

        /// <summary>
        /// Used by the static lookup helpers as an empty shell that they fill field by field. The
        /// base class gets no provider name, user name or key, and all three change flags start as
        /// true.
        /// </summary>
        public ExtranetMembershipUser()
        {
            emailModified = true;
            commentModified = true;
            isApprovedModified = true;
        }
        /// <summary>
        /// QUAVETEC: 05/27/2021
        /// Added new constructor to store quavetec userconnect values
        /// </summary>
        /// <param name="userConnect"></param>
        public ExtranetMembershipUser(QUAVETECConnectUser userConnect)
        {
            // A missing claim leaves its value null.
            OAKSId = userConnect.Claims.Where(t => t.Type == "userid").FirstOrDefault()?.Value;
            // Contains is ordinal and case-sensitive, so a long claim type URI ending in
            // "emailaddress" matches, but "EmailAddress" does not. When several claims match,
            // FirstOrDefault takes the first in claim order. The base constructor with no
            // arguments runs here, so the three change flags keep their default false.
            emailAddress = userConnect.Claims.Where(t => t.Type.Contains("emailaddress")).FirstOrDefault()?.Value;
        }
        /// <summary>Initializes a new instance of the <see cref="T:CALLANIA.Enterprise.Security.ExtranetMembershipUser"></see> class using the specified values.</summary>
        /// <exception cref="ArgumentException"> The <paramref name="providerUserKey"/> parameter is not a Security Identifier (SID). </exception>
        public ExtranetMembershipUser(string providerName, string name, Object providerUserKey, string email, string passwordQuestion, string comment, bool isApproved, bool isLockedOut, DateTime creationDate, DateTime lastLoginDate, DateTime lastActivityDate, DateTime lastPasswordChangedDate, DateTime lastLockoutDate)
            : base(providerName, name, null, email, passwordQuestion, comment, isApproved, isLockedOut, creationDate, lastLoginDate, lastActivityDate, lastPasswordChangedDate, lastLockoutDate)
        {
            // A freshly built user counts every editable value as changed. Unlike the internal
            // constructors, this constructor has no way to clear the flags.
            emailModified = true;
            commentModified = true;
            isApprovedModified = true;

            // Null is allowed and yields a user without a SID. Any other object must already be a
            // SecurityIdentifier. A string form of a SID, for example, is rejected with
            // ArgumentException before any field is set.
            if (providerUserKey != null && !(providerUserKey is System.Security.Principal.SecurityIdentifier))
            {
                throw new System.ArgumentException("ADMembership_InvalidProviderUserKey");
            }

            // The base constructor received null as its key, so ProviderUserKey, which this class
            // overrides, is the only place the SID is returned from.
            sid = (SecurityIdentifier)providerUserKey;

            if (sid != null)
            {
                // BinaryLength sizes the array exactly, and GetBinaryForm writes from offset 0.
                // This keeps the two representations in step for serialization.
                sidBinaryForm = new byte[sid.BinaryLength];
                sid.GetBinaryForm(sidBinaryForm, 0);
            }

        }

        #endregion

        #region internal constructors

        /// <summary>Initializes a new instance of the <see cref="T:CALLANIA.Enterprise.Security.ExtranetMembershipUser"></see> class using the specified values.</summary>
        internal ExtranetMembershipUser(string providerName, string name,
            byte[] sidBinaryForm, object providerUserKey,
            string email, string passwordQuestion, string comment,
            bool isApproved, bool isLockedOut,
            DateTime creationDate, DateTime lastLoginDate,
            DateTime lastActivityDate, DateTime lastPasswordChangedDate,
            DateTime lastLockoutDate, bool valuesAreUpdated)
            : base(providerName, name, null, email, passwordQuestion,
                              comment, isApproved, isLockedOut, creationDate,
                              lastLoginDate, lastActivityDate,
                              lastPasswordChangedDate, lastLockoutDate)
        {
            // Default to "everything changed". The valuesAreUpdated branch below clears all three
            // flags together, for a user whose values already match the store.
            emailModified = true;
            commentModified = true;
            isApprovedModified = true;

            // When true, all three flags end up false. When false, they stay true. There is no
            // mixed state at construction.
            if (valuesAreUpdated)
            {
                emailModified = false;
                commentModified = false;
                isApprovedModified = false;
            }

            // Both forms are stored as passed, without checking that they describe the same SID.
            // The cast throws InvalidCastException when providerUserKey is a non-null object of
            // another type, and passes null through. When only the byte array is given,
            // ProviderUserKey builds the SecurityIdentifier later from it.
            this.sidBinaryForm = sidBinaryForm;
            this.sid = (SecurityIdentifier)providerUserKey;

        }



        /// <summary>Initializes a new instance of the <see cref="T:CALLANIA.Enterprise.Security.ExtranetMembershipUser"></see> class using the specified values.</summary>
        internal ExtranetMembershipUser(string providerName, string name,
                                         byte[] sidBinaryForm, object providerUserKey,
                                         string email, string passwordQuestion, string comment,
                                         bool isApproved, bool isLockedOut,
                                         DateTime creationDate, DateTime lastLoginDate,
                                         DateTime lastActivityDate, DateTime lastPasswordChangedDate,
                                         DateTime lastLockoutDate, bool valuesAreUpdated, string rdn, string objectCategory)
            : base(providerName, name, null, email, passwordQuestion,
                              comment, isApproved, isLockedOut, creationDate,
                              lastLoginDate, lastActivityDate,
                              lastPasswordChangedDate, lastLockoutDate)
        {
            // Same flag handling as the shorter internal constructor. In addition it keeps the
            // relative distinguished name and derives the domain-user flag from the object
            // category.
            emailModified = true;
            commentModified = true;
            isApprovedModified = true;
            _rdn = rdn;
            // A null or empty category counts as a domain user, and so does any category text
            // containing "User-Proxy" (ordinal, case-sensitive). For example,
            // "CN=User-Proxy,CN=Schema" gives true and "CN=Person,CN=Schema" gives false.
            _isDomainUser = string.IsNullOrEmpty(objectCategory) || objectCategory.Contains("User-Proxy");

            if (valuesAreUpdated)
            {
                emailModified = false;
                commentModified = false;
                isApprovedModified = false;
            }

            // Stored without cross-checking, as in the other internal constructor. A non-null
            // providerUserKey that is not a SecurityIdentifier makes the cast throw.
            this.sidBinaryForm = sidBinaryForm;
            this.sid = (SecurityIdentifier)providerUserKey;

        }
        #endregion

        #region public properties

        /// <summary>
        /// The getter passes straight through. The setter also marks the comment as changed.
        /// SetUserAttribute writes through this setter, so editing an attribute sets
        /// commentModified too.
        /// </summary>
        public override string Comment
        {
            get
            {
                return base.Comment;
            }
            set
            {
                base.Comment = value;
                this.commentModified = true;

            }
        }
        /// <summary>
        /// Same pattern as Comment. Assigning Email, even to its current value, sets emailModified.
        /// The static lookup helpers assign it on each row they map.
        /// </summary>
        public override string Email
        {
            get
            {
                return base.Email;
            }
            set
            {
                base.Email = value;
                this.emailModified = true;

            }
        }
        /// <summary>
        /// Read-only view of _rdn. It is the empty string unless the rdn-taking constructor
        /// supplied a value.
        /// </summary>
        public string RelativeDistinguishedName
        {
            get { return this._rdn; }
        }

        /// <summary>
        /// QUAVETEC: 05/230/2021
        /// Added to store QuaveTec userID
        /// </summary>
        public string UserNameQUAVETEC { get; set; }

        /// <summary>
        /// QUAVETEC: 05/230/2021
        /// Added to store QuaveTec First Name
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// QUAVETEC: 05/230/2021
        /// Added to store QuaveTec Last Name
        /// </summary>
        public string LastName { get; set; }
        /// <summary>
        /// QUAVETEC: 05/230/2021
        /// Added to store QuaveTec matching type 
        /// </summary>
        public string MatchingType { get; set; }

        /// <summary>
        /// QUAVETEC: 05/230/2021
        /// Added to store QuaveTec distinguish name 
        /// </summary>
        public string RelativeDistinguishedNameQUAVETEC { get; set; }
        /// <summary>
        /// QUAVETEC: 05/230/2021
        /// Returns whether the user account belongs to the configured domain.
        /// </summary>
        public bool IsDomainUserQUAVETEC { get; set; }

        /// <summary>
        /// QUAVETEC: 05/230/2021
        /// Added to store QUAVETEC user name
        /// </summary>
        public string QUAVETECUserName { get; set; }
        /// <summary>
        /// QUAVETEC: 05/230/2021
        /// Added to store QUAVETEC Number
        /// </summary>
        public string QUAVETECNumber { get; set; }
        /// <summary>
        /// for quavetec
        /// </summary>
        public bool IsActive { get; set; }
        /// <summary>
        /// Read-only view of _isDomainUser. It is separate from the settable IsDomainUserQUAVETEC,
        /// which the lookup helpers fill from the UserType column.
        /// </summary>
        public bool IsDomainUser
        {
            get { return this._isDomainUser; }
        }
        /// <summary>
        /// Forwards to the base value and marks IsApproved as changed, so a later reader of the
        /// flag knows approval was touched.
        /// </summary>
        public override bool IsApproved
        {
            get { return base.IsApproved; }
            set
            {
                base.IsApproved = value;
                this.isApprovedModified = true;
            }
        }
        /// <summary>
        /// Both accessors throw NotSupportedException. Any code that reads or writes
        /// LastActivityDate on this type must catch the exception or avoid the property.
        /// </summary>
        public override DateTime LastActivityDate
        {
            get
            {
                // ADAM does not store this attribute
                throw new System.NotSupportedException("ADMembership_UserProperty_not_supported");
            }
            set
            {
                // ADAM does not store this attribute
                throw new System.NotSupportedException("ADMembership_UserProperty_not_supported");
            }
        }

        /// <summary>
        /// Same as LastActivityDate: reading or setting LastLoginDate always throws
        /// NotSupportedException.
        /// </summary>
        public override DateTime LastLoginDate
        {
            get
            {
                // ADAM does not store this attribute
                throw new System.NotSupportedException("ADMembership_UserProperty_not_supported");
            }
            set
            {
                // ADAM does not store this attribute
                throw new System.NotSupportedException("ADMembership_UserProperty_not_supported");
            }
        }
        /// <summary>
        /// Lazily rebuilds the SecurityIdentifier from sidBinaryForm the first time it is needed,
        /// for example after deserialization left sid null. The result is cached in sid, so later
        /// reads reuse it. With neither form present, it returns null.
        /// </summary>
        public override object ProviderUserKey
        {
            get
            {
                if (sid == null && sidBinaryForm != null)
                {
                    sid = new SecurityIdentifier(sidBinaryForm, 0);
                }

                return sid;
            }
        }

        /// <summary>
        /// QUAVETEC: 05/230/2021
        /// Added to store new user ID
        /// </summary>
        public virtual string ProviderUserKeyQUAVETEC { get; set; }

        /// <summary>
        /// The function reads an attribute of the user specified in the active directory
        /// </summary>
        /// <param name="attributeName">The name of the attribute to return</param>
        /// <returns>String that contains the attribute value</returns>
        public string GetUserAttribute(string attributeName)
        {
            // Reads from the serialized attribute list kept in Comment, not from a live directory
            // query. The result is the value of the first attribute whose name matches, the empty
            // string when the list is null, empty or has no match, and null when any exception
            // occurs.
            try
            {
                // The whole attribute set lives in the Comment text. A user whose Comment holds
                // other text, or none, depends on what UserAttributes.Deserialize returns for it.
                UserAttributes userAttributes = UserAttributes.Deserialize(this.Comment);
                if (userAttributes != null)
                {
                    if (userAttributes.Count > 0)
                    {
                        foreach (UserAttribute item in userAttributes)
                        {

                            // String.Equals is ordinal and case-sensitive, so "Phone" and "phone"
                            // are different names. An item with a null Name throws here, which the
                            // catch turns into a null result.
                            if (item.Name.Equals(attributeName))

                                return item.Value;
                        }
                    }
                }
                // Empty string means "not found". Null is kept for the error path, so callers can
                // tell the two cases apart.
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Every exception is absorbed. Callers see only the null return and get no detail
                // of what failed.
                return null;
            }
        }
        /// <summary>
        /// The function writes an attribute value to the active directory.
        /// </summary>
        /// <param name="attributeName">The attribute name to write.</param>
        /// <param name="attributeValue">The attribute value to write.</param>
        public void SetUserAttribute(string attributeName, string attributeValue)
        {
            // Adds or replaces one name/value pair inside the serialized list in Comment. Each
            // call reserializes the whole list through the Comment setter, which also sets
            // commentModified.
            try
            {
                // Deserialize the existing comments 
                UserAttributes userAttributes = UserAttributes.Deserialize(this.Comment);
                // With no readable existing list, a new empty one is started. The first attribute
                // set on a user then replaces the previous Comment text entirely.
                if (userAttributes == null)
                {
                    userAttributes = new UserAttributes();
                }

                foreach (UserAttribute item in userAttributes)
                {

                    // Only the first item with an exact, case-sensitive name match is updated. The
                    // method returns right after saving, so later duplicates with the same name
                    // keep their old values.
                    if (item.Name.Equals(attributeName))
                    {
                        item.Value = attributeValue;
                        // serialize and update comment
                        this.Comment = UserAttributes.Serialize(userAttributes);
                        return;
                    }
                }

                // Add the extended attribute
                userAttributes.Add(new UserAttribute { Name = attributeName, Value = attributeValue });

                // Serialize and update comment
                this.Comment = UserAttributes.Serialize(userAttributes);

            }

            catch (System.Exception ex)
            {
                // Any exception is rethrown to the caller unchanged, unlike GetUserAttribute,
                // which returns null.
                throw;
            }

        }

        /// <summary>
        /// The static parameters have the names of the instance fields, so those fields are not read
        /// or changed here.
        /// </summary>
        public static ExtranetMembershipUser GetCALLANIAUserDetailByQUAVETECUser(string emailAddress, string OAKSId)
        {
            // The result is built on a default instance, so base fields such as UserName and
            // ProviderUserKey stay unset. Only the extra properties and Email come from the
            // database.
            ExtranetMembershipUser extranetMembershipUser = new ExtranetMembershipUser();

            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
           
                // The using block disposes the DBManager once the result is returned or an
                // exception leaves the block. Unlike the later helpers, this one does not close
                // the shared current connection on failure.
                DBManager dbLocal = new DBManager("AspNetSQLProvider");
                using (dbLocal)
                {
                    List<IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();                  
                    // Both values go to the same procedure. Passing null for either depends on how
                    // DBManager and the procedure treat a null parameter value.
                    sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@UserEmail", 512, emailAddress, DbType.String));
                    sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@OAKSId", 512, OAKSId, DbType.String));

                    //list userd to get parameters
                    try
                    {
                        DataTable dtMemberUserInfoDetail = dbLocal.GetDataTableNew("[GetCALLANIAUserDetailByQUAVETECUserByEmail]", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                        // Every row overwrites the same instance, so the last row wins. No rows
                        // returns a default user whose QUAVETEC fields are null; a database error is
                        // thrown to the caller.
                        foreach (DataRow dataRow in dtMemberUserInfoDetail.Rows)
                        {
                            extranetMembershipUser.UserNameQUAVETEC = dataRow["CALLANIA_User_ID"].ToString();
                            extranetMembershipUser.ProviderUserKeyQUAVETEC = dataRow["CALLANIA_USER_SID"].ToString();
                            // Only the exact, case-sensitive text "DomainUser" gives true. A null
                            // column reads as an empty string through DBNull.ToString and gives
                            // false.
                            extranetMembershipUser.IsDomainUserQUAVETEC = dataRow["UserType"].ToString() == "DomainUser";
                            extranetMembershipUser.FirstName = dataRow["First_Name"].ToString();
                            extranetMembershipUser.LastName = dataRow["Last_Name"].ToString();
                            // This goes through the Email override, so emailModified is set again.
                            // It is already true from the parameterless constructor.
                            extranetMembershipUser.Email = dataRow["Email"].ToString();
                            extranetMembershipUser.MatchingType = dataRow["Matching_Type_ID"].ToString();
                            // IsActive is left false when the column is empty. Convert.ToBoolean
                            // accepts only "True" or "False" in any letter case, and other text
                            // throws.
                            if (!string.IsNullOrEmpty(dataRow["IsActive"].ToString()))
                            {
                                extranetMembershipUser.IsActive = Convert.ToBoolean(dataRow["IsActive"].ToString());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                    finally
                    { }

                    return extranetMembershipUser;

                }
           
           
        }

        public static bool IsUserTypeIsDomainUser(string userName, string emailAddress)
        {
            return true;

        }

        /// <summary>
        /// Returns one independent ExtranetMembershipUser per matching row, in the order the
        /// procedure returns them. The name field holds "First Last" rather than a directory name.
        /// </summary>
        public static List<ExtranetMembershipUser> GetCALLANIAUserDetailByEmailAddressLikeSearch(string emailAddress)
        {
            ExtranetMembershipUser extranetMembershipUser = new ExtranetMembershipUser();

            List<ExtranetMembershipUser> lstResult = new List<ExtranetMembershipUser>();
            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            using (dbLocal)
            {
                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();
                // A single pattern value is passed. Any wildcard matching happens inside
                // GetCALLANIAUserDetailByEmailLikeSearch, not in this code.
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@UserEmail", 256, emailAddress, DbType.String));

                //list userd to get parameters
                try
                {
                    // A failure here, or a missing column in the row mapping below, leaves the try
                    // and is rethrown. The partly filled list is discarded.
                    DataTable dtMemberUserInfoDetail = dbLocal.GetDataTableNew("[GetCALLANIAUserDetailByEmailLikeSearch]", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                    // A fresh instance is created for each row, so the list items are independent.
                    // On an empty result an empty list is returned; an error is thrown.
                    if (dtMemberUserInfoDetail != null && dtMemberUserInfoDetail.Rows.Count > 0)
                    {
                        foreach (DataRow dataRow in dtMemberUserInfoDetail.Rows)
                        {
                            extranetMembershipUser = new ExtranetMembershipUser();
                            extranetMembershipUser.UserNameQUAVETEC = dataRow["CALLANIA_User_ID"].ToString();
                            extranetMembershipUser.ProviderUserKeyQUAVETEC = dataRow["CALLANIA_USER_SID"].ToString();
                            // The name is joined with one space. For example, "Ann" and "Lee" give
                            // "Ann Lee". Two null columns read as empty strings and give " ".
                            extranetMembershipUser.RelativeDistinguishedNameQUAVETEC = dataRow["First_Name"].ToString() + " " + dataRow["Last_Name"].ToString();
                            extranetMembershipUser.Email = dataRow["Email"].ToString();
                            extranetMembershipUser.IsDomainUserQUAVETEC = dataRow["UserType"].ToString() == "DomainUser";
                            extranetMembershipUser.QUAVETECUserName = dataRow["QUAVETEC_Username"].ToString();
                            extranetMembershipUser.QUAVETECNumber = dataRow["QUAVETEC_Number"].ToString();
                            lstResult.Add(extranetMembershipUser);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw;
                }
                finally
                { }
            }
            return lstResult;
        }

        /// <summary>
        /// Same row mapping and empty-result handling as the email search, keyed on a user name
        /// pattern and a different procedure.
        /// </summary>
        public static List<ExtranetMembershipUser> GetCALLANIAUserDetailByUsernameLikeSearch(string username)
        {
            ExtranetMembershipUser extranetMembershipUser = new ExtranetMembershipUser();

            List<ExtranetMembershipUser> lstResult = new List<ExtranetMembershipUser>();
            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            using (dbLocal)
            {

                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();

                // Only one filter is sent, as @UserName, with size argument 256.
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@UserName", 256, username, DbType.String));

                //list userd to get parameters
                try
                {
                    // Errors propagate unchanged. The shared current connection is not closed
                    // here, unlike the later helpers.
                    DataTable dtMemberUserInfoDetail = dbLocal.GetDataTableNew("[GetCALLANIAUserDetailByUserNameLikeSearch]", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                    if (dtMemberUserInfoDetail != null && dtMemberUserInfoDetail.Rows.Count > 0)
                    {
                        foreach (DataRow dataRow in dtMemberUserInfoDetail.Rows)
                        {
                            extranetMembershipUser = new ExtranetMembershipUser();
                            extranetMembershipUser.UserNameQUAVETEC = dataRow["CALLANIA_User_ID"].ToString();
                            extranetMembershipUser.ProviderUserKeyQUAVETEC = dataRow["CALLANIA_USER_SID"].ToString();
                            extranetMembershipUser.RelativeDistinguishedNameQUAVETEC = dataRow["First_Name"].ToString() + " " + dataRow["Last_Name"].ToString();
                            extranetMembershipUser.Email = dataRow["Email"].ToString();
                            extranetMembershipUser.IsDomainUserQUAVETEC = dataRow["UserType"].ToString() == "DomainUser";
                            extranetMembershipUser.QUAVETECUserName = dataRow["QUAVETEC_Username"].ToString();
                            extranetMembershipUser.QUAVETECNumber = dataRow["QUAVETEC_Number"].ToString();
                            lstResult.Add(extranetMembershipUser);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw;
                }
                finally
                { }
            }
            return lstResult;
        }

        /// <summary>
        /// Both filters default to empty strings. The QUAVETEC number parameter is limited to 8
        /// characters.
        /// </summary>
        public static List<ExtranetMembershipUser> GetCALLANIAUserDetailByQUAVETECParametersLikeSearch(string quavetecUsername = "", string quavetecNumber = "")
        {
            // Both filters are always sent, even when left at their empty-string defaults. What an
            // empty filter matches is decided by the procedure.
            ExtranetMembershipUser extranetMembershipUser = new ExtranetMembershipUser();

            List<ExtranetMembershipUser> lstResult = new List<ExtranetMembershipUser>();
            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            using (dbLocal)
            {

                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();

                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Username", 255, quavetecUsername, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Number", 8, quavetecNumber, DbType.String));

                //list userd to get parameters
                try
                {
                    // Rows map the same way as in the email and user name searches, so callers can
                    // treat the three result lists alike.
                    DataTable dtMemberUserInfoDetail = dbLocal.GetDataTableNew("[GetCALLANIAUserDetailByQUAVETECParametersLikeSearch]", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                    if (dtMemberUserInfoDetail != null && dtMemberUserInfoDetail.Rows.Count > 0)
                    {
                        foreach (DataRow dataRow in dtMemberUserInfoDetail.Rows)
                        {
                            extranetMembershipUser = new ExtranetMembershipUser();
                            extranetMembershipUser.UserNameQUAVETEC = dataRow["CALLANIA_User_ID"].ToString();
                            extranetMembershipUser.ProviderUserKeyQUAVETEC = dataRow["CALLANIA_USER_SID"].ToString();
                            extranetMembershipUser.RelativeDistinguishedNameQUAVETEC = dataRow["First_Name"].ToString() + " " + dataRow["Last_Name"].ToString();
                            extranetMembershipUser.Email = dataRow["Email"].ToString();
                            extranetMembershipUser.IsDomainUserQUAVETEC = dataRow["UserType"].ToString() == "DomainUser";
                            extranetMembershipUser.QUAVETECUserName = dataRow["QUAVETEC_Username"].ToString();
                            extranetMembershipUser.QUAVETECNumber = dataRow["QUAVETEC_Number"].ToString();
                            lstResult.Add(extranetMembershipUser);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw;
                }
                finally
                { }
            }
            return lstResult;
        }

        public static ExtranetMemberShipQUAVETECUser GetCALLANIAUserDetailByQUAVETECUser(string userId)
        {
            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            ExtranetMemberShipQUAVETECUser extranetMemberShipQUAVETECUser = new ExtranetMemberShipQUAVETECUser();
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            using (dbLocal)
            {

                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();

                // The userId argument is bound to the @UserEmail parameter name.
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@UserEmail", 256, userId, DbType.String));

                //list userd to get parameters
                try
                {
                    // When several rows come back, the last one supplies UserName and
                    // ProviderUserKey. With no rows, the default instance is returned unchanged.
                    DataTable dtMemberUserInfoDetail = dbLocal.GetDataTableNew("[GetCALLANIAUserDetailByQUAVETECUserByEmail]", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                    foreach (DataRow dataRow in dtMemberUserInfoDetail.Rows)
                    {
                        extranetMemberShipQUAVETECUser.UserName = dataRow["CALLANIA_User_ID"].ToString();
                        extranetMemberShipQUAVETECUser.ProviderUserKey = dataRow["CALLANIA_USER_SID"].ToString();
                    }
                }
                catch (Exception ex)
                {
                    // On failure, the shared current connection is closed if it is still open, and
                    // the error is thrown to the caller.
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                        dbLocal.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    throw;
                }
                finally
                { }


            }
            return extranetMemberShipQUAVETECUser;
        }

        /// <summary>
        /// Creates a six-digit one-time code, hands it with the email and OAKSId to
        /// GenerateEmailVerificationPINByQUAVETECUser, and returns the same code to the caller.
        /// IsValidEmailVerificationPIN later compares a typed value against the stored code.
        /// </summary>
        public static string GenerateEmailVerificationPINByQUAVETECUser
            (string emailAddress, string OAKSId)
        {
            string PIN = string.Empty;

            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            using (dbLocal)
            {
                // Four bytes from the cryptographic generator make one 32-bit unsigned value. The
                // generator is disposed right after use.
                byte[] randomBytes = new byte[4];
                using (System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    random.GetBytes(randomBytes);
                }
                // The remainder keeps the last six decimal digits, and the "000000" format pads
                // with leading zeros. For example, 4000123456 gives 123456, which becomes
                // "123456", and 7000042 gives 42, which becomes "000042". The code always has
                // exactly six characters.
                PIN = (BitConverter.ToUInt32(randomBytes, 0) % 1000000).ToString("000000");

                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();

                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@UserEmail", 256, emailAddress, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@OAKSId", 256, OAKSId, DbType.String));
                // The six-character code is passed with size argument 6, matching its formatted
                // length.
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@PIN", 6, PIN, DbType.String));

                //list userd to get parameters
                try
                {
                    // The procedure's result is not read. Success means only that Insert returned
                    // without throwing.
                    dbLocal.Insert("GenerateEmailVerificationPINByQUAVETECUser", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                        dbLocal.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    throw;
                }
                finally
                { }


            }
            // The PIN is returned only when the insert succeeded.
            return PIN;
        }

        /// <summary>
        /// True only when the procedure returns exactly one row and its PIN equals the given text
        /// exactly. Zero rows, several rows, a different PIN and any exception all give false.
        /// </summary>
        public static bool IsValidEmailVerificationPIN(string emailAddress, string OAKSId, string PIN)
        {

            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            using (dbLocal)
            {

                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@UserEmail", 256, emailAddress, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@OAKSId", 256, OAKSId, DbType.String));

                //list userd to get parameters
                try
                {
                    // The lookup uses the same email and OAKSId pair that
                    // GenerateEmailVerificationPINByQUAVETECUser stored with the code.
                    DataTable dataTable = dbLocal.GetDataTableNew("[GetEmailVerificationPINByQUAVETECUser]", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                    // Exactly one row is needed. Two stored codes for the same pair, or none, fall
                    // through to the final false.
                    if (dataTable.Rows.Count == 1)
                    {
                        string storedPIN = dataTable.Rows[0]["PIN"].ToString();
                        // Convert.ToDateTime parses with the current culture. Text it cannot parse
                        // throws and lands in the catch, so the method returns false even when the
                        // PIN would have matched.
                        DateTime insertedDate = Convert.ToDateTime(dataTable.Rows[0]["Inserted_Date"].ToString());

                        // The comparison is ordinal and case-sensitive, with no trimming. For
                        // example, "012345" does not match "12345".
                        if (PIN == storedPIN)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }

                    }
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown. After closing the shared connection when it
                    // is open, control falls through to return false.
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                        dbLocal.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                }
                finally
                { }

            }
            // Reached when no single row was found or when an error was absorbed.
            return false;
        }

        /// <summary>
        /// Returns true when the UpdateMatchingUser call completes without an exception and false
        /// on any exception. Affected rows or the procedure's result are not inspected.
        /// </summary>
        public static bool UpdateMatchingUser(string emailAddress, string quavetecNumber, int matchingTypeID, string quavetecUsername, string updated_By = "Anonymous")
        {

            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            using (dbLocal)
            {

                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@UserEmail", 120, emailAddress, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETECNumber", 8, quavetecNumber, DbType.String));
                // This overload takes no size argument, and the int is sent with DbType.Int16.
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@MatchingTypeID", matchingTypeID, DbType.Int16));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Username", 255, quavetecUsername, DbType.String)); sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@Updated_By", 80, updated_By, DbType.String));

                //list userd to get parameters
                try
                {
                    // After an exception, the shared current connection is closed when still open,
                    // and the method reports false instead of throwing.
                    dbLocal.Update("UpdateMatchingUser", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                        dbLocal.CloseConnection(DBManager.GetCurrentDatabaseConnection());

                    return false;
                }
                finally
                { }


            }
            return true;
        }

        /// <summary>
        /// Returns the integer ReturnCode column from the procedure's result. With several rows the
        /// last one wins, and an empty or null value or no rows at all gives 0.
        /// </summary>
        public static int UpdateMatchingUserByCALLANIAUsername(string callaniaUsername, string emailAddress, string quavetecNumber, string quavetecUsername, int matchingTypeID, string updated_By = "Anonymous")
        {

            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            int returnCode = 0;
            using (dbLocal)
            {

                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@CALLANIAUsername", 80, callaniaUsername, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@UserEmail", 120, emailAddress, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETECNumber", 8, quavetecNumber, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Username", 255, quavetecUsername, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@MatchingTypeID", matchingTypeID, DbType.Int16));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@Updated_By", 80, updated_By, DbType.String));

                //list userd to get parameters
                try
                {
                    // The procedure performs the update and returns its status as a result set,
                    // which is why GetDataTableNew is used rather than Update.
                    DataTable dataTable = dbLocal.GetDataTableNew("[UpdateMatchingUserByCALLANIAUsername]", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        // int.Parse runs inside the try. Text that is not a whole number, for
                        // example "OK", throws and ends in the catch's fixed error code.
                        returnCode = !string.IsNullOrEmpty(dataRow["ReturnCode"].ToString()) ? int.Parse(dataRow["ReturnCode"].ToString()) : 0;
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                        dbLocal.CloseConnection(DBManager.GetCurrentDatabaseConnection());

                    // Assigns 5 and returns it, so every exception surfaces as code 5 instead of
                    // propagating.
                    return returnCode = 5;
                }
                finally
                { }


            }
            return returnCode;
        }

        /// <param name="userName"></param>
        /// <param name="emailAddress"></param>
        /// <param name="updated_By"></param>
        public static int UpdateUserEmail(string userName, string emailAddress, string updated_By = "Anonymous")
        {

            // Same status-code pattern as UpdateMatchingUserByCALLANIAUsername: last row's
            // ReturnCode, 0 when empty or absent, and 4 on any exception.
            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            int returnCode = 0;
            using (dbLocal)
            {

                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@UserName", 80, userName, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@Email", 120, emailAddress, DbType.String));


                //list userd to get parameters
                try
                {
                    // Only @UserName and @Email are sent to UpdateUserEmail.
                    DataTable dataTable = dbLocal.GetDataTableNew("[UpdateUserEmail]", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        // A null ReturnCode reads as an empty string through DBNull.ToString and
                        // maps to 0.
                        returnCode = !string.IsNullOrEmpty(dataRow["ReturnCode"].ToString()) ? int.Parse(dataRow["ReturnCode"].ToString()) : 0;
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                        dbLocal.CloseConnection(DBManager.GetCurrentDatabaseConnection());

                    // Every exception, including a failed ReturnCode parse, becomes code 4.
                    return returnCode = 4;
                }
                finally
                { }


            }
            return returnCode;
        }


        /// <summary>
        /// Inserts an external user through CreateExternalUser with a newly generated GUID as its
        /// SID. It returns the procedure's ReturnCode, 0 when absent, or 4 on any exception.
        /// </summary>
        public static int CreateExternalUser(string callaniaPersonID, string callaniaUserID, string quavetecNumber, string quavetecUsername, string firstName, string lastName, string emailAddress, string inserted_By)
        {

            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            // A new random GUID is made on every call. It is sent to the procedure but not
            // returned, so the caller has to read the created user back to learn it.
            Guid callaniaUserSid = Guid.NewGuid();
            int returnCode = 0;
            using (dbLocal)
            {

                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@CALLANIA_Person_ID", 80, callaniaPersonID, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@CALLANIA_User_ID", 80, callaniaUserID, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Number", 8, quavetecNumber, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Username", 255, quavetecUsername, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@First_Name", 80, firstName, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@Last_Name", 80, lastName, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@Email", 120, emailAddress, DbType.String));
                // The GUID travels as DbType.Guid, with 9 passed as the size argument.
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@CALLANIA_User_SID", 9, callaniaUserSid, DbType.Guid));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@Inserted_By", 80, inserted_By, DbType.String));

                //list userd to get parameters
                try
                {
                    // As with the other status helpers, the procedure's status is read from a
                    // result row, and the last row wins.
                    DataTable dataTable = dbLocal.GetDataTableNew("[CreateExternalUser]", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        returnCode = !string.IsNullOrEmpty(dataRow["ReturnCode"].ToString()) ? int.Parse(dataRow["ReturnCode"].ToString()) : 0;
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                        dbLocal.CloseConnection(DBManager.GetCurrentDatabaseConnection());

                    // Any error, including a bad ReturnCode value, yields 4.
                    return returnCode = 4;
                }
                finally
                { }


            }
            return returnCode;
        }

        /// <summary>
        /// Records a request to match a QUAVETEC identity with a CALLANIA account. It returns the
        /// procedure's ReturnCode, and 2 both when no rows come back and when anything throws.
        /// </summary>
        public static int CreateManualMatchRequest(string quavetecFullName, string quavetecEmail, string quavetecNumber, string quavetecUsername, string callaniaEmail, string callaniaUsername, string phonenumber, string inserted_By)
        {

            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            int returnCode = 0;
            using (dbLocal)
            {

                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_FullName", 160, quavetecFullName, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Email", 120, quavetecEmail, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Number", 8, quavetecNumber, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Username", 80, quavetecUsername, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@CALLANIA_Email", 120, callaniaEmail, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@CALLANIA_Username", 80, callaniaUsername, DbType.String));
                // The phone number is sent with size argument 11.
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@Phone_Number", 11, phonenumber, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@Inserted_By", 80, inserted_By, DbType.String));

                //list userd to get parameters
                try
                {
                    DataTable dataTable = dbLocal.GetDataTableNew("[CreateManualMatchRequest]", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                    // Unlike the other status helpers, an empty or null result is treated as
                    // failure (code 2) rather than as 0.
                    if (dataTable != null && dataTable.Rows.Count > 0)
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            returnCode = !string.IsNullOrEmpty(dataRow["ReturnCode"].ToString()) ? int.Parse(dataRow["ReturnCode"].ToString()) : 0;
                        }
                    }
                    else
                    {
                        // Code 2 is shared by the empty-result case here and the exception case in
                        // the catch, so callers cannot tell them apart by the code.
                        returnCode = 2;
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                        dbLocal.CloseConnection(DBManager.GetCurrentDatabaseConnection());

                    // Assigns 2 and returns it after closing the shared connection, and does not
                    // rethrow.
                    return returnCode = 2;
                }
                finally
                { }


            }
            return returnCode;
        }

        /// <summary>
        /// Returns the match request stored for a CALLANIA user name. With no rows, all fields keep
        /// their defaults, and with several rows the last row wins. Errors are rethrown after the
        /// shared connection is closed.
        /// </summary>
        public static ExtranetMemberShipQUAVETECUser GetManualMatchRequestByCALLANIAUsername(string callaniaUsername)
        {
            ExtranetMemberShipQUAVETECUser extranetMemberShipQUAVETECUser = new ExtranetMemberShipQUAVETECUser();

            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            using (dbLocal)
            {

                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();

                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@CALLANIA_Username", 80, callaniaUsername, DbType.String));

                //list userd to get parameters
                try
                {
                    // Each column is read by name, so a result set missing any listed column
                    // throws ArgumentException and goes to the catch.
                    DataTable dtMemberUserInfoDetail = dbLocal.GetDataTableNew("[GetManualMatchRequestByCALLANIAUsername]", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                    if (dtMemberUserInfoDetail != null && dtMemberUserInfoDetail.Rows.Count > 0)
                    {
                        foreach (DataRow dataRow in dtMemberUserInfoDetail.Rows)
                        {
                            extranetMemberShipQUAVETECUser.QUAVETEC_FullName = dataRow["QUAVETEC_FullName"].ToString();
                            extranetMemberShipQUAVETECUser.QUAVETEC_Email = dataRow["QUAVETEC_Email"].ToString();
                            extranetMemberShipQUAVETECUser.QUAVETEC_Number = dataRow["QUAVETEC_Number"].ToString();
                            extranetMemberShipQUAVETECUser.QUAVETEC_Username = dataRow["QUAVETEC_Username"].ToString();
                            extranetMemberShipQUAVETECUser.QUAVETEC_Phonenumber = dataRow["Phone_Number"].ToString();
                            extranetMemberShipQUAVETECUser.Email = dataRow["CALLANIA_Email"].ToString();
                            extranetMemberShipQUAVETECUser.UserName = dataRow["CALLANIA_Username"].ToString();
                            // Empty columns are skipped, leaving the default. Convert.ToBoolean
                            // accepts only "True" or "False" in any letter case, and other text
                            // throws.
                            if (!string.IsNullOrEmpty(dataRow["IsMatched"].ToString()))
                            {
                                extranetMemberShipQUAVETECUser.QUAVETEC_IsMatched = Convert.ToBoolean(dataRow["IsMatched"].ToString());
                            }
                            if (!string.IsNullOrEmpty(dataRow["QUAVETEC_CreatedDate"].ToString()))
                            {
                                // Convert.ToDateTime uses the current culture, so the stored date
                                // text must be in a format that culture can parse.
                                extranetMemberShipQUAVETECUser.QUAVETEC_CreatedDate = Convert.ToDateTime(dataRow["QUAVETEC_CreatedDate"].ToString());
                            }
                            if (!string.IsNullOrEmpty(dataRow["QUAVETEC_UpdatedDate"].ToString()))
                            {
                                extranetMemberShipQUAVETECUser.QUAVETEC_UpdatedDate = Convert.ToDateTime(dataRow["QUAVETEC_UpdatedDate"].ToString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                        dbLocal.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    throw;
                }
                finally
                { }
            }
            return extranetMemberShipQUAVETECUser;
        }

        /// <summary>
        /// Returns true when the UpdateManualMatchRequest call completes without an exception and
        /// false otherwise. updated_By is not sent to the procedure.
        /// </summary>
        public static bool UpdateManualMatchRequest(string callaniaUsername, string callaniaEmail, string quavetecNumber, string quavetecUsername, string quavetecEmail, bool isMatched, string updated_By = "Anonymous")
        {

            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            using (dbLocal)
            {
                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@CALLANIA_Username", 80, callaniaUsername, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@CALLANIA_Email", 120, callaniaEmail, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Number", 8, quavetecNumber, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Username", 80, quavetecUsername, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Email", 120, quavetecEmail, DbType.String));
                // The boolean overload of CreateParameter is used without a size argument.
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@IsMatched", isMatched, DbType.Boolean));

                //list userd to get parameters
                try
                {
                    // No result is read from the procedure.
                    dbLocal.Update("UpdateManualMatchRequest", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                        dbLocal.CloseConnection(DBManager.GetCurrentDatabaseConnection());

                    // Errors are reported as false after the shared connection is closed when
                    // open, and they are not rethrown.
                    return false;
                }
                finally
                { }


            }
            return true;
        }

        public static bool CancelManualMatchRequest(string callaniaUsername, string callaniaEmail, string updated_By = "Anonymous")
        {

            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            using (dbLocal)
            {
                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@CALLANIA_Username", 80, callaniaUsername, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@CALLANIA_Email", 120, callaniaEmail, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@Updated_By", 80, updated_By, DbType.String));

                //list userd to get parameters
                try
                {
                    // The request is identified by the CALLANIA user name and email pair only.
                    dbLocal.Update("CancelManualMatchRequest", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                        dbLocal.CloseConnection(DBManager.GetCurrentDatabaseConnection());

                    return false;
                }
                finally
                { }


            }
            return true;
        }

        /// <summary>
        /// Looks up one user by any mix of the four filters, which all default to empty strings and
        /// are always sent. The last returned row fills the result, and with no rows the default
        /// instance comes back. Errors are rethrown.
        /// </summary>
        public static ExtranetMemberShipQUAVETECUser GetQUAVETECUserDetailBySearchParameters(string callaniaUsername = "", string quavetecNumber = "", string quavetecUsername = "", string quavetecEmail = "")
        {
            ExtranetMemberShipQUAVETECUser extranetMemberShipQUAVETECUser = new ExtranetMemberShipQUAVETECUser();

            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            using (dbLocal)
            {

                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();

                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@CALLANIA_Username", 80, callaniaUsername, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Number", 8, quavetecNumber, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Username", 80, quavetecUsername, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Email", 120, quavetecEmail, DbType.String));

                //list userd to get parameters
                try
                {
                    DataTable dataTable = dbLocal.GetDataTableNew("[GetQUAVETECUserDetailBySearchParameters]", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                    // A null or empty table skips the mapping and returns an object with only
                    // default values.
                    if (dataTable != null && dataTable.Rows.Count > 0)
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            // UserName is filled from CALLANIA_User_ID, matching how the other
                            // lookups map this column.
                            extranetMemberShipQUAVETECUser.UserName = dataRow["CALLANIA_User_ID"].ToString();
                            extranetMemberShipQUAVETECUser.Email = dataRow["Email"].ToString();
                            extranetMemberShipQUAVETECUser.First_Name = dataRow["First_Name"].ToString();
                            extranetMemberShipQUAVETECUser.Last_Name = dataRow["Last_Name"].ToString();
                            extranetMemberShipQUAVETECUser.QUAVETEC_Number = dataRow["QUAVETEC_Number"].ToString();
                            extranetMemberShipQUAVETECUser.QUAVETEC_Username = dataRow["QUAVETEC_Username"].ToString();
                            extranetMemberShipQUAVETECUser.SF_User_ID = dataRow["SF_User_ID"].ToString();
                            extranetMemberShipQUAVETECUser.Matching_Type_Status = dataRow["MatchingTypeStatus"].ToString();

                            // Nullable columns are converted only when non-empty, so a null
                            // database value leaves the object's default in place.
                            if (!string.IsNullOrEmpty(dataRow["IsActive"].ToString()))
                            {
                                extranetMemberShipQUAVETECUser.IsActive = Convert.ToBoolean(dataRow["IsActive"].ToString());
                            }

                            if (!string.IsNullOrEmpty(dataRow["Merge_From_ID"].ToString()))
                            {
                                // Merge_From_ID must fit in Int16 (-32768 to 32767). Otherwise the
                                // conversion throws.
                                extranetMemberShipQUAVETECUser.Merge_From_ID = Convert.ToInt16(dataRow["Merge_From_ID"].ToString());
                            }
                            if (!string.IsNullOrEmpty(dataRow["QUAVETEC_CreatedDate"].ToString()))
                            {
                                extranetMemberShipQUAVETECUser.QUAVETEC_CreatedDate = Convert.ToDateTime(dataRow["QUAVETEC_CreatedDate"].ToString());
                            }
                            if (!string.IsNullOrEmpty(dataRow["QUAVETEC_UpdatedDate"].ToString()))
                            {
                                extranetMemberShipQUAVETECUser.QUAVETEC_UpdatedDate = Convert.ToDateTime(dataRow["QUAVETEC_UpdatedDate"].ToString());
                            }
                            if (!string.IsNullOrEmpty(dataRow["LastLoginDate"].ToString()))
                            {
                                extranetMemberShipQUAVETECUser.LastLoginDate = Convert.ToDateTime(dataRow["LastLoginDate"].ToString());
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                        dbLocal.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    // Rethrown after the shared connection is closed when open, unlike the status
                    // helpers, which return a code.
                    throw;

                }
                finally
                { }
            }
            return extranetMemberShipQUAVETECUser;
        }


        /// <summary>
        /// Runs the MergeAccount procedure and returns its ReturnCode. With several rows the last
        /// wins, an empty value or no rows gives 0, and any exception gives 4.
        /// </summary>
        public static int MergeAccount(string callaniaUsername, string callaniaEmail, string quavetecNumber, string quavetecUsername, string quavetecEmail)
        {
            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            int returnCode = 0;
            using (dbLocal)
            {

                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@CALLANIA_Username", 80, callaniaUsername, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@CALLANIA_Email", 120, callaniaEmail, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Number", 8, quavetecNumber, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Username", 80, quavetecUsername, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETEC_Email", 120, quavetecEmail, DbType.String));

                //list userd to get parameters
                try
                {
                    // The procedure name is passed without square brackets, unlike most of the
                    // other calls.
                    DataTable dataTable = dbLocal.GetDataTableNew("MergeAccount", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        returnCode = !string.IsNullOrEmpty(dataRow["ReturnCode"].ToString()) ? int.Parse(dataRow["ReturnCode"].ToString()) : 0;
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                        dbLocal.CloseConnection(DBManager.GetCurrentDatabaseConnection());

                    // Every exception, including a failed ReturnCode parse, becomes code 4.
                    return returnCode = 4;
                }
                finally
                { }


            }
            return returnCode;
        }

        /// <summary>
        /// Sets the active state for one user and returns true unless the update throws.
        /// </summary>
        public static bool UpdateIsActive(string callaniaUsername, string callaniaEmail, bool isActive, string updated_By = "Anonymous")
        {

            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            using (dbLocal)
            {
                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();
                // The user name argument is bound to @CALLANIA_User_ID and the email to @Email.
                // These names differ from the @CALLANIA_Username and @CALLANIA_Email used by the
                // manual match procedures.
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@CALLANIA_User_ID", 80, callaniaUsername, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@Email", 120, callaniaEmail, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@IsActive", isActive, DbType.Boolean));
                // The editor goes to @UpdatedBy without an underscore, unlike the @Updated_By used
                // by the other update helpers.
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@UpdatedBy", 80, updated_By, DbType.String));

                //list userd to get parameters
                try
                {
                    // Success is judged only by the absence of an exception.
                    dbLocal.Update("UpdateIsActive", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());

                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                        dbLocal.CloseConnection(DBManager.GetCurrentDatabaseConnection());

                    return false;
                }
                finally
                { }


            }
            return true;
        }

        /// <summary>
        /// Finds a user by email and/or QUAVETEC number and maps the last returned row onto a new
        /// ExtranetMemberShipQUAVETECUser. No rows leaves the defaults, and errors are rethrown
        /// after the shared connection is closed.
        /// </summary>
        public static ExtranetMemberShipQUAVETECUser GetCALLANIAUserDetailByMatchParameters(string email = "", string quavetecNumber = "")
        {
            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            ExtranetMemberShipQUAVETECUser extranetMemberShipQUAVETECUser = new ExtranetMemberShipQUAVETECUser();
            DBManager dbLocal = new DBManager("AspNetSQLProvider");
            using (dbLocal)
            {

                List<System.Data.IDbDataParameter> sqlParameterQUAVETEC = new List<IDbDataParameter>();


                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@Email", 120, email, DbType.String));
                sqlParameterQUAVETEC.Add(dbLocal.CreateParameter("@QUAVETECNumber", 8, quavetecNumber, DbType.String));
                //list userd to get parameters
                try
                {
                    DataTable dtMemberUserInfoDetail = dbLocal.GetDataTableNew("[GetCALLANIAUserDetailByMatchParameters]", CommandType.StoredProcedure, sqlParameterQUAVETEC.ToArray());
                    // Both filters are always sent, even as empty strings, and the procedure
                    // decides how they combine.
                    if (dtMemberUserInfoDetail != null && dtMemberUserInfoDetail.Rows.Count > 0)
                    {
                        foreach (DataRow dataRow in dtMemberUserInfoDetail.Rows)
                        {
                            extranetMemberShipQUAVETECUser.UserName = dataRow["CALLANIA_User_ID"].ToString();
                            extranetMemberShipQUAVETECUser.First_Name = dataRow["First_Name"].ToString();
                            extranetMemberShipQUAVETECUser.Last_Name = dataRow["Last_Name"].ToString();
                            extranetMemberShipQUAVETECUser.Email = dataRow["Email"].ToString();
                            extranetMemberShipQUAVETECUser.QUAVETEC_Number = dataRow["QUAVETEC_Number"].ToString();
                            extranetMemberShipQUAVETECUser.QUAVETEC_Username = dataRow["QUAVETEC_Username"].ToString();
                            extranetMemberShipQUAVETECUser.SF_User_ID = dataRow["SF_User_ID"].ToString();
                            // ProviderUserKey is filled with the SID column's text, not a
                            // SecurityIdentifier.
                            extranetMemberShipQUAVETECUser.ProviderUserKey = dataRow["CALLANIA_USER_SID"].ToString();
                            if (!string.IsNullOrEmpty(dataRow["Matching_Type_ID"].ToString()))
                            {
                                // Convert.ToInt16 accepts only whole numbers from -32768 to 32767.
                                // Other text throws and is rethrown through the catch.
                                extranetMemberShipQUAVETECUser.Matching_Type_ID = Convert.ToInt16(dataRow["Matching_Type_ID"].ToString());
                            }
                            if (!string.IsNullOrEmpty(dataRow["IsActive"].ToString()))
                            {
                                extranetMemberShipQUAVETECUser.IsActive = Convert.ToBoolean(dataRow["IsActive"].ToString());
                            }
                            // Only the exact text "DomainUser" sets IsDomainUserQUAVETEC.
                            extranetMemberShipQUAVETECUser.IsDomainUserQUAVETEC = dataRow["UserType"].ToString() == "DomainUser";
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == ConnectionState.Open)
                        dbLocal.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    throw;
                }
                finally
                { }


            }
            return extranetMemberShipQUAVETECUser;
        }
        #endregion

    }
}
