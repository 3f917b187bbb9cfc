/*
 * Resolves the current extranet user from one of three sources in turn: the JSON identity in the
 * OHIDSSOAuthCookie request value (or, outside a request, its cached copy), the authenticated name
 * in HttpContext.User, and finally the configured Membership provider. When that JSON carries no
 * user name, its "userid" and email claims drive a lookup through ExtranetMembershipUser, and the
 * found name is written to session and a persistent forms-authentication cookie. Each result is a
 * new ExtranetMembershipUser from MembershipService.CreateClass, filled field by field. The Find
 * methods search only when the request carries the SSO value, and MembershipService exposes the
 * current user, key and name.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Runtime.Remoting;
using System.Web;
using System.Web.Security;
using Unity;
using OBBEVEX.Internal.MVC.Interfaces;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Name:      FactoryMembership 
    /// Purpose:  It is act as a provider for Membership Class
    /// </summary>


    public static class FactoryMembership
    {
        /// <summary>
        /// Static, so its one "ext" registration is shared by every caller in the process; all
        /// lookups below resolve MembershipService from it to get a new ExtranetMembershipUser.
        /// </summary>
        static UnityContainer ExtranetMembershipContainer = new UnityContainer();
        static UnityContainer ExtranetQUAVETECMembershipContainer = new UnityContainer();
        /// <summary>
        /// Key of the one MemoryCache.Default entry that holds the raw SSO JSON; because the key is
        /// constant, the entry is a single value for the whole process, not one per user.
        /// </summary>
        const string CacheKey = "QUAVETECUserIdentity";
        /// <summary>
        /// Constructor to register MembershipService Class
        /// </summary>
        static FactoryMembership()
        {         
            // Runs once before the class is first used; the registration is named "ext", so it
            // maps IMembershipService to MembershipService only for resolves that ask for that
            // name.
            ExtranetMembershipContainer.RegisterType<IMembershipService, MembershipService>("ext");
        }

        /// <summary>
        /// To check whether user is logged in as SSO or not.
        /// </summary>
        /// <returns></returns>
        public static bool IsUserLoggedInAsSSO()
        {
            // HttpRequest's indexer searches query string, form, cookies and server variables, so
            // the value counts as present from any of them; HttpContext.Current is dereferenced
            // directly, so this needs a live request.
            var oHIDSSOAuthCookie = HttpContext.Current.Request["OHIDSSOAuthCookie"];
            // Only presence is tested: an empty but present value still returns true.
            if ((oHIDSSOAuthCookie != null))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// To check whether user is logged in as SSO or not.
        /// </summary>
        /// <returns></returns>
        public static bool IsDomianUser()
        {
            // Performs the same presence test as IsUserLoggedInAsSSO, so both methods give the
            // same answer for a request.
            var oHIDSSOAuthCookie = HttpContext.Current.Request["OHIDSSOAuthCookie"];
            if ((oHIDSSOAuthCookie != null))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries the sources in order: the SSO JSON, then HttpContext.User's name, then
        /// Membership.GetUser(); only the last can return null, and the first two always return a
        /// new object even when no stored record matches.
        /// </summary>
        public static ExtranetMembershipUser GetUser()
        {
            var cache = MemoryCache.Default;
            // A new logger is made per call; every step below is logged through it, including the
            // raw SSO value when present.
            CALLANIA.Enterprise.Security.Dal.SqlAuthorizationStoreClass sql = new CALLANIA.Enterprise.Security.Dal.SqlAuthorizationStoreClass();
            string UserIdentity = string.Empty;
            sql.LogMesssage("GetUser 1");
            //Get User From Cache 
            if (HttpContext.Current == null && cache.Contains(CacheKey))
            {
                // The cache is read only when there is no HttpContext, such as on a background
                // thread; with a request, the request value is used even when it is null and a
                // cached copy exists.
                UserIdentity = (string)cache.Get(CacheKey);
            }
            else
            {
                if (HttpContext.Current != null)
                {
                    // Null when the request carries no such value, which sends control to the
                    // HttpContext.User branch below.
                    UserIdentity = HttpContext.Current.Request["OHIDSSOAuthCookie"];
                    sql.LogMesssage("GetUser 2---- Request Identity" + HttpContext.Current.User.Identity.Name);
                }

            }

            // Read only for the log line; it does not change which branch runs, and the
            // null-conditional gives null when there is no request.
            string CALLANIAAuthCookie = HttpContext.Current?.Request["CALLANIAAuthCookie"];
            sql.LogMesssage("GetUser 2.1---- Request CALLANIAAuthCookie" + (string.IsNullOrEmpty(CALLANIAAuthCookie) ? " not present" : " present"));

            if (!string.IsNullOrEmpty(UserIdentity))
            {
                sql.LogMesssage("GetUser 2.5---- Cookie Identity HttpContext.Current.Request[OHIDSSOAuthCookie] " + UserIdentity);
            }

            // A non-empty SSO value is taken as the identity source; null or empty falls through
            // to the HttpContext.User and Membership branches.
            if (!string.IsNullOrEmpty(UserIdentity))
            {
                sql.LogMesssage("GetUser From OAKS SSO");
                // A fresh object per call; only the fields assigned below are filled from the SSO
                // data or the store.
                ExtranetMembershipUser member = ExtranetMembershipContainer.Resolve<MembershipService>().CreateClass();
                // JsonConvert throws on text that is not valid JSON; a property missing from the
                // JSON stays null, and a null UserNameQUAVETEC does not equal string.Empty, so it
                // takes the else branch.
                QUAVETECConnectUser quavetecUser = JsonConvert.DeserializeObject<QUAVETECConnectUser>(UserIdentity);
                // An empty name means the identity carries only claims. Example:
                // {"UserNameQUAVETEC":"","Claims":[...]} takes this branch, while
                // {"UserNameQUAVETEC":"abc"} uses "abc" directly.
                if (quavetecUser.UserNameQUAVETEC == string.Empty)
                {
                    // Exact match on "userid"; FirstOrDefault()?.Value yields null when no such
                    // claim exists.
                    string OAKId = quavetecUser.Claims.Where(t => t.Type == "userid").FirstOrDefault()?.Value;
                    // Substring match, so any claim type containing "emailaddress", such as a full
                    // claim-type URI, qualifies; the first match wins.
                    string UserEmail = quavetecUser.Claims.Where(t => t.Type.Contains("emailaddress")).FirstOrDefault()?.Value;
                   
                    // Looks up the stored user by email and id; its name and key become the result
                    // below.
                    ExtranetMembershipUser extUser = ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECUser(UserEmail, OAKId);
                    // The Contains check skips Add when an entry exists, so whichever identity is
                    // cached first stays until it expires, even if later calls carry a different
                    // one.
                    if (!cache.Contains(CacheKey))
                    {
                        CacheItemPolicy policy = new CacheItemPolicy();
                        // Absolute expiry one hour from this call; reads do not extend it.
                        policy.AbsoluteExpiration = DateTime.Now.AddHours(1);
                        cache.Add(CacheKey, UserIdentity, policy);
                    }
                    // Session is null in handlers without session state, so the session entry and
                    // auth cookie are skipped there.
                    if (HttpContext.Current != null && HttpContext.Current.Session != null)
                    {
                        HttpContext.Current.Session.Add("QUAVETECUserName", extUser.UserNameQUAVETEC);
                        // Issues a persistent forms-authentication cookie for the looked-up name,
                        // so later requests also carry a non-empty User.Identity.Name.
                        FormsAuthentication.SetAuthCookie(extUser.UserNameQUAVETEC, true);
                    }
                    member.UserNameQUAVETEC = extUser.UserNameQUAVETEC;
                    member.ProviderUserKeyQUAVETEC = extUser.ProviderUserKeyQUAVETEC;
                    // Email comes from the claim, not from the stored record.
                    member.Email = UserEmail;


                }
                else
                {
                    if (HttpContext.Current != null && HttpContext.Current.Session != null)
                    {
                        // Here the name in the JSON is used as is, with no store lookup.
                        HttpContext.Current.Session.Add("QUAVETECUserName", quavetecUser.UserNameQUAVETEC);
                        FormsAuthentication.SetAuthCookie(quavetecUser.UserNameQUAVETEC, true);
                    }

                    if (!cache.Contains(CacheKey))
                    {
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddHours(1);
                        cache.Add(CacheKey, UserIdentity, policy);
                    }


                    // Only name and key are copied on this path; email and personal names stay
                    // unset.
                    member.UserNameQUAVETEC = quavetecUser.UserNameQUAVETEC;
                    member.ProviderUserKeyQUAVETEC = quavetecUser.ProviderUserKeyQUAVETEC;
                }
               
                return member;
            }
            else
            {
                // Without an SSO value, a non-empty authenticated name, such as one from a cookie
                // set by SetAuthCookie on an earlier request, drives a lookup by name.
                if ((HttpContext.Current != null && HttpContext.Current.User.Identity.Name != string.Empty))
                {
                    sql.LogMesssage(" GetUser from HttpContext.Current.User.Identity.Name ---" + HttpContext.Current.User.Identity.Name);
                    // A null second argument means the lookup uses the name alone.
                    ExtranetMembershipUser extUser = ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECUser(HttpContext.Current.User.Identity.Name, null);
                    
                    ExtranetMembershipUser member = ExtranetMembershipContainer.Resolve<MembershipService>().CreateClass();
                    // When no record matches, the empty new object is still returned rather than
                    // null.
                    if (extUser != null)
                    {
                       
                        member.UserNameQUAVETEC = extUser.UserNameQUAVETEC;
                        member.ProviderUserKeyQUAVETEC = extUser.ProviderUserKeyQUAVETEC;
                        member.Email = extUser.Email;
                        member.FirstName = extUser.FirstName;
                        member.LastName = extUser.LastName;
                        member.IsDomainUserQUAVETEC = extUser.IsDomainUserQUAVETEC;
                    }
                    return member;
                }
                else
                {
                    sql.LogMesssage("GetUser from ADLDS");
                    // Last resort: the Membership provider's current user, cast to
                    // ExtranetMembershipUser; a provider user of any other type makes the cast
                    // throw.
                    ExtranetMembershipUser member= (ExtranetMembershipUser)Membership.GetUser();
                    sql.LogMesssage("GetUser 5");
                    // The only null return in this method: no user is known to the provider.
                    if (member == null)
                        return null;
                    // Copies the provider's name and key into the QUAVETEC fields so callers can
                    // read those fields whatever the source; a null key becomes an empty string.
                    member.UserNameQUAVETEC = member.UserName;
                    sql.LogMesssage("GetUser 6");
                    member.ProviderUserKeyQUAVETEC = member.ProviderUserKey == null ? string.Empty : member.ProviderUserKey.ToString();
                    sql.LogMesssage("GetUser 7");
                    return member;
                }

            }


        }

        /// <summary>
        /// Same source order and side effects as GetUser(), but all request, session and user reads
        /// go through context, which defaults to HttpContext.Current; a call with no arguments
        /// binds to the parameterless overload, so this one is reached only with an explicit
        /// argument.
        /// </summary>
        public static ExtranetMembershipUser GetUser(HttpContext context = null)
        {
            if(context == null)
            {
                context = HttpContext.Current;
            }
            var cache = MemoryCache.Default;
            CALLANIA.Enterprise.Security.Dal.SqlAuthorizationStoreClass sql = new CALLANIA.Enterprise.Security.Dal.SqlAuthorizationStoreClass();
            string UserIdentity = string.Empty;
            sql.LogMesssage("GetUser 1");
            //Get User From Cache 
            if (context == null && cache.Contains(CacheKey))
            {
                // The cache is consulted only when both the argument and HttpContext.Current are
                // null.
                UserIdentity = (string)cache.Get(CacheKey);
            }
            else
            {
                if (context != null)
                {
                    // Null when the given request lacks the SSO value, which leads to the
                    // context.User branch.
                    UserIdentity = context.Request["OHIDSSOAuthCookie"];
                    sql.LogMesssage("GetUser 2---- Request Identity" + context.User.Identity.Name);
                }

            }

            string CALLANIAAuthCookie = context?.Request["CALLANIAAuthCookie"];
            sql.LogMesssage("GetUser 2.1---- Request CALLANIAAuthCookie" + (string.IsNullOrEmpty(CALLANIAAuthCookie) ? " not present" : " present"));

            if (!string.IsNullOrEmpty(UserIdentity))
            {
                sql.LogMesssage("GetUser 2.5---- Cookie Identity HttpContext.Current.Request[OHIDSSOAuthCookie] " + UserIdentity);
            }

            if (!string.IsNullOrEmpty(UserIdentity))
            {
                sql.LogMesssage("GetUser From OAKS SSO");
                ExtranetMembershipUser member = ExtranetMembershipContainer.Resolve<MembershipService>().CreateClass();
                // Same JSON rules as above: a missing name stays null and skips the claims branch.
                QUAVETECConnectUser quavetecUser = JsonConvert.DeserializeObject<QUAVETECConnectUser>(UserIdentity);
                if (quavetecUser.UserNameQUAVETEC == string.Empty)
                {
                    string OAKId = quavetecUser.Claims.Where(t => t.Type == "userid").FirstOrDefault()?.Value;
                    string UserEmail = quavetecUser.Claims.Where(t => t.Type.Contains("emailaddress")).FirstOrDefault()?.Value;
                    ExtranetMembershipUser extUser = ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECUser(UserEmail, OAKId);
                    // Same first-wins caching as above: an existing entry is never replaced.
                    if (!cache.Contains(CacheKey))
                    {
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddHours(1);
                        cache.Add(CacheKey, UserIdentity, policy);
                    }
                    // Session and the auth cookie are written only when the supplied context has
                    // session state.
                    if (context != null && context.Session != null)
                    {
                        context.Session.Add("QUAVETECUserName", extUser.UserNameQUAVETEC);
                        FormsAuthentication.SetAuthCookie(extUser.UserNameQUAVETEC, true);
                    }
                    member.UserNameQUAVETEC = extUser.UserNameQUAVETEC;
                    member.ProviderUserKeyQUAVETEC = extUser.ProviderUserKeyQUAVETEC;
                    member.Email = UserEmail;


                }
                else
                {
                    if (context != null && context.Session != null)
                    {
                        context.Session.Add("QUAVETECUserName", quavetecUser.UserNameQUAVETEC);
                        FormsAuthentication.SetAuthCookie(quavetecUser.UserNameQUAVETEC, true);
                    }

                    if (!cache.Contains(CacheKey))
                    {
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddHours(1);
                        cache.Add(CacheKey, UserIdentity, policy);
                    }


                    member.UserNameQUAVETEC = quavetecUser.UserNameQUAVETEC;
                    member.ProviderUserKeyQUAVETEC = quavetecUser.ProviderUserKeyQUAVETEC;
                }
               
                return member;
            }
            else
            {
                // Without an SSO value, the supplied context's authenticated name drives a lookup
                // by name.
                if ((context != null && context.User.Identity.Name != string.Empty))
                {
                    sql.LogMesssage(" GetUser from HttpContext.Current.User.Identity.Name ---" + context.User.Identity.Name);
                    ExtranetMembershipUser extUser = ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECUser(context.User.Identity.Name, null);
                    
                    ExtranetMembershipUser member = ExtranetMembershipContainer.Resolve<MembershipService>().CreateClass();
                    if (extUser != null)
                    {
                       
                        member.UserNameQUAVETEC = extUser.UserNameQUAVETEC;
                        member.ProviderUserKeyQUAVETEC = extUser.ProviderUserKeyQUAVETEC;
                        member.Email = extUser.Email;
                        member.FirstName = extUser.FirstName;
                        member.LastName = extUser.LastName;
                        member.IsDomainUserQUAVETEC = extUser.IsDomainUserQUAVETEC;
                    }
                    return member;
                }
                else
                {
                    sql.LogMesssage("GetUser from ADLDS");
                    // The Membership provider is called without the supplied context; it returns
                    // whatever it treats as the current user.
                    ExtranetMembershipUser member= (ExtranetMembershipUser)Membership.GetUser();
                    sql.LogMesssage("GetUser 5");
                    if (member == null)
                        return null;
                    member.UserNameQUAVETEC = member.UserName;
                    sql.LogMesssage("GetUser 6");
                    member.ProviderUserKeyQUAVETEC = member.ProviderUserKey == null ? string.Empty : member.ProviderUserKey.ToString();
                    sql.LogMesssage("GetUser 7");
                    return member;
                }

            }


        }

        /// <summary>
        /// Resolves a user from an SSO JSON string given by the caller instead of the request; it
        /// never reads or writes the cache, and a null string goes straight to the Membership
        /// provider.
        /// </summary>
        public static ExtranetMembershipUser GetUserByContextCookie(string userIdentity)
        {           
            CALLANIA.Enterprise.Security.Dal.SqlAuthorizationStoreClass sql = new CALLANIA.Enterprise.Security.Dal.SqlAuthorizationStoreClass();
            sql.LogMesssage("GetUser 1");        
            if (userIdentity != null)
            {
                sql.LogMesssage("GetUser From OAKS SSO");
                ExtranetMembershipUser member = ExtranetMembershipContainer.Resolve<MembershipService>().CreateClass();
                // Any non-null string, including an empty one, enters this branch and is
                // deserialized.
                QUAVETECConnectUser quavetecUser = JsonConvert.DeserializeObject<QUAVETECConnectUser>(userIdentity);
                if (quavetecUser.UserNameQUAVETEC == string.Empty)
                {
                    string OAKId = quavetecUser.Claims.Where(t => t.Type == "userid").FirstOrDefault()?.Value;
                    string UserEmail = quavetecUser.Claims.Where(t => t.Type.Contains("emailaddress")).FirstOrDefault()?.Value;
                    ExtranetMembershipUser extUser = ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECUser(UserEmail, OAKId);
                   
                    
                    // SetAuthCookie is not wrapped here, so its exceptions propagate; this branch
                    // writes no session entry and sets no Email.
                    FormsAuthentication.SetAuthCookie(extUser.UserNameQUAVETEC, true);
                    member.UserNameQUAVETEC = extUser.UserNameQUAVETEC;
                    member.ProviderUserKeyQUAVETEC = extUser.ProviderUserKeyQUAVETEC;


                }
                else
                {
                    if (HttpContext.Current != null && HttpContext.Current.Session != null)
                    {
                        HttpContext.Current.Session.Add("QUAVETECUserName", quavetecUser.UserNameQUAVETEC);
                    }

                    // Any exception from SetAuthCookie is swallowed, so the result is still
                    // returned with the JSON's name and key.
                    try
                    {
                        FormsAuthentication.SetAuthCookie(quavetecUser.UserNameQUAVETEC, true);
                    }catch(Exception)
                    {
                    }
                   

                    member.UserNameQUAVETEC = quavetecUser.UserNameQUAVETEC;
                    member.ProviderUserKeyQUAVETEC = quavetecUser.ProviderUserKeyQUAVETEC;
                }

                return member;
            }
            else
            {
                sql.LogMesssage("GetUser from ADLDS");
                // Same provider fallback as GetUser(): null when the provider has no current user,
                // otherwise QUAVETEC fields copied from UserName and ProviderUserKey.
                ExtranetMembershipUser member = (ExtranetMembershipUser)Membership.GetUser();
                sql.LogMesssage("GetUser 5");
                if (member == null)
                    return null;
                member.UserNameQUAVETEC = member.UserName;
                sql.LogMesssage("GetUser 6");
                member.ProviderUserKeyQUAVETEC = member.ProviderUserKey == null ? string.Empty : member.ProviderUserKey.ToString();
                sql.LogMesssage("GetUser 7");
                return member;

            }


        }


        /// <summary>
        /// Searhc a user on behalf of user Name
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public static ExtranetMembershipUser GetUser(string userName)
        {
            // Looks up userName, using the SSO JSON when it is present and agrees with that name.
            CALLANIA.Enterprise.Security.Dal.SqlAuthorizationStoreClass sql = new CALLANIA.Enterprise.Security.Dal.SqlAuthorizationStoreClass();
            sql.LogMesssage("GetUser 1 by USername");
            // Starts as an empty string rather than null, so without an HttpContext the cookie
            // branch below still runs, on an empty string.
            string userIdentity = "";
            if (HttpContext.Current != null)
            {               
                userIdentity = HttpContext.Current.Request["OHIDSSOAuthCookie"]; 
            }
            sql.LogMesssage("userIdentity - "+ userIdentity);
            sql.LogMesssage("GetUser 2 by USername");                          
            // Presence test only: a request without the SSO value takes the else branch and looks
            // the user up by userName.
            if ((userIdentity != null))
            {
                sql.LogMesssage("GetUser From OAKS SSO by USername");
                #region Get User From Cookie
                ExtranetMembershipUser member = ExtranetMembershipContainer.Resolve<MembershipService>().CreateClass();
                QUAVETECConnectUser quavetecUser = JsonConvert.DeserializeObject<QUAVETECConnectUser>(userIdentity);
                // Three cases: an empty cookie name means a claims lookup; a null object or a
                // cookie name that differs from userName means a lookup by userName; a matching
                // name uses the cookie values directly. Example: cookie name "abc" with userName
                // "xyz" takes the second case.
                if (quavetecUser != null && quavetecUser.UserNameQUAVETEC == string.Empty)
                {
                    sql.LogMesssage("Inside UserNameQUAVETEC == string.Empty");
                    string OAKId = quavetecUser.Claims.Where(t => t.Type == "userid").FirstOrDefault()?.Value;
                    string UserEmail = quavetecUser.Claims.Where(t => t.Type.Contains("emailaddress")).FirstOrDefault()?.Value;
                    sql.LogMesssage("SP Call - GetCALLANIAUserDetailByQUAVETECUserByEmail - oaksid - "+ OAKId + " useremail - "+ UserEmail);
                    ExtranetMembershipUser extUser = ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECUser(UserEmail, OAKId);
                    if (extUser != null)
                    {
                        // Session is used without the null checks found elsewhere, so this branch
                        // needs a request with session state.
                        HttpContext.Current.Session.Add("QUAVETECUserName", extUser.UserNameQUAVETEC);
                        FormsAuthentication.SetAuthCookie(extUser.UserNameQUAVETEC, true);
                        member.UserNameQUAVETEC = extUser.UserNameQUAVETEC;
                        member.ProviderUserKeyQUAVETEC = extUser.ProviderUserKeyQUAVETEC;                        
                        member.FirstName  = extUser.FirstName;
                        member.LastName = extUser.LastName;
                        // Unlike GetUser(), this path also copies FirstName, LastName and
                        // IsActive.
                        member.IsActive = extUser.IsActive;
                        sql.LogMesssage("After SP Call - GetCALLANIAUserDetailByQUAVETECUserByEmail - QUAVETECUserName - " + extUser.UserNameQUAVETEC +"  - ProviderUserKeyQUAVETEC - "+ extUser.ProviderUserKeyQUAVETEC);

                    }
                    else
                    {
                        sql.LogMesssage("Inside UserNameQUAVETEC == Empty - No extraMember found using sp for useremail - "+ UserEmail+" oaksid- "+ OAKId);
                    }

                }

                else if(quavetecUser == null || quavetecUser.UserNameQUAVETEC != userName)
                {
                    // Reached when the cookie names another user or did not deserialize; the
                    // record for userName is returned instead, with Email and the domain flag
                    // filled.
                    sql.LogMesssage("Inside UserNameQUAVETEC != userName");
                    sql.LogMesssage("SP Call GetCALLANIAUserDetailByQUAVETECUserByEmail - userName - " + userName);
                    ExtranetMembershipUser extUser = ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECUser(userName, null);
                    if(extUser != null)
                    {
                        member.UserNameQUAVETEC = extUser.UserNameQUAVETEC;
                        member.ProviderUserKeyQUAVETEC = extUser.ProviderUserKeyQUAVETEC;
                        member.Email= extUser.Email;
                        member.FirstName = extUser.FirstName;
                        member.LastName = extUser.LastName;
                        member.IsDomainUserQUAVETEC = extUser.IsDomainUserQUAVETEC;
                        member.IsActive = extUser.IsActive;
                        sql.LogMesssage("After SP Call GetCALLANIAUserDetailByQUAVETECUserByEmail - Email - "+ extUser.Email + " - UserNameQUAVETEC - " + extUser.UserNameQUAVETEC + "  - ProviderUserKeyQUAVETEC - " + extUser.ProviderUserKeyQUAVETEC);

                    }
                    else
                    {
                        sql.LogMesssage("Inside UserNameQUAVETEC != userName - No extraMember found using sp for userName - " + userName +" ,null");
                    }
                }
                else
                {
                    sql.LogMesssage("Else Part get from cookie");
                    if (HttpContext.Current != null && HttpContext.Current.Session != null)
                    {
                        HttpContext.Current.Session.Add("QUAVETECUserName", quavetecUser.UserNameQUAVETEC);
                    }
                    // The auth cookie is set for userName, which on this branch equals the
                    // cookie's name.
                    FormsAuthentication.SetAuthCookie(userName, true);
                    // Claims?. allows JSON with no Claims list; OAKId is then null and
                    // IsDomainUserQUAVETEC is left unset.
                    string OAKId = quavetecUser.Claims?.Where(t => t.Type == "userid").FirstOrDefault()?.Value;
                    if(OAKId !=null)
                    {
                        // An id starting with "7" marks the user as not a domain user and any
                        // other id as a domain user; e.g. "7001" gives false and "5001" gives
                        // true.
                        if(OAKId.StartsWith("7"))
                        {
                            member.IsDomainUserQUAVETEC = false;
                        }else
                        {
                            member.IsDomainUserQUAVETEC = true;
                        }

                    }
                    member.UserNameQUAVETEC = userName;
                    member.ProviderUserKeyQUAVETEC = quavetecUser.ProviderUserKeyQUAVETEC;
                    sql.LogMesssage("After reading value from cookie - userName - " + userName + " - ProviderUserKeyQUAVETEC - " + quavetecUser.ProviderUserKeyQUAVETEC);
                }
                // Returns the new object even when no lookup matched, so callers get a non-null
                // user whose fields may be unset.
                return member;
                #endregion

               
            }
            else
            {
                sql.LogMesssage("GetUser from ADLDS by UserName");
                sql.LogMesssage("GetUser from Service by UserName when OHIDSSOAuthCookie is null");
                // Without the SSO value the name is looked up in the store directly; the
                // Membership provider is not called on this path.
                ExtranetMembershipUser member = ExtranetMembershipContainer.Resolve<MembershipService>().CreateClass();
                sql.LogMesssage("SP Call - GetCALLANIAUserDetailByQUAVETECUserByEmail - userName - "+ userName);
                ExtranetMembershipUser extUser = ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECUser(userName, null);
                if (extUser != null)
                {                   
                    member.UserNameQUAVETEC = extUser.UserNameQUAVETEC;
                    member.ProviderUserKeyQUAVETEC = extUser.ProviderUserKeyQUAVETEC;
                    member.Email = extUser.Email;
                    member.IsDomainUserQUAVETEC = extUser.IsDomainUserQUAVETEC;
                    member.FirstName = extUser.FirstName;
                    member.LastName = extUser.LastName;
                    sql.LogMesssage("After SP Call - GetCALLANIAUserDetailByQUAVETECUserByEmail - QUAVETECUserName - " + extUser.UserNameQUAVETEC + "  - ProviderUserKeyQUAVETEC - " + extUser.ProviderUserKeyQUAVETEC);
                }
                else
                {
                    sql.LogMesssage("No user found using sp GetCALLANIAUserDetailByQUAVETECUserByEmail for userName - "+ userName);
                }
                return member;
            }


        }

        /// <summary>
        /// Runs the email like-search only when the request carries the SSO value; otherwise
        /// returns an empty list. HttpContext.Current is dereferenced directly, so a live request
        /// is required.
        /// </summary>
        public static List<ExtranetMembershipUser> FindUsersByEmail(string emailAddress)
        {
            CALLANIA.Enterprise.Security.Dal.SqlAuthorizationStoreClass sql = new CALLANIA.Enterprise.Security.Dal.SqlAuthorizationStoreClass();
            sql.LogMesssage("GetUser 1 by emailAddress");           
            string userIdentity = HttpContext.Current.Request["OHIDSSOAuthCookie"];
            sql.LogMesssage("GetUser 2 by emailAddress");
            List<ExtranetMembershipUser> listOfmembers = new List<ExtranetMembershipUser>();
            if ((userIdentity != null))
            {
                sql.LogMesssage("GetUser From OAKS SSO by emailAddress");
                #region Get User From Cookie
                // The cookie content is not read; only its presence gates the search.
                listOfmembers = ExtranetMembershipUser.GetCALLANIAUserDetailByEmailAddressLikeSearch(emailAddress);                
                #endregion

               
            }
            return listOfmembers;
        }

        /// <summary>
        /// Same gate as FindUsersByEmail, searching by user name instead.
        /// </summary>
        public static List<ExtranetMembershipUser> FindUsersByUsersName(string userName)
        {
            CALLANIA.Enterprise.Security.Dal.SqlAuthorizationStoreClass sql = new CALLANIA.Enterprise.Security.Dal.SqlAuthorizationStoreClass();
            sql.LogMesssage("GetUser 1 by userName");           
            string userIdentity = HttpContext.Current.Request["OHIDSSOAuthCookie"];
            List<ExtranetMembershipUser> listOfmembers = new List<ExtranetMembershipUser>();
            if ((userIdentity != null))
            {
                sql.LogMesssage("GetUser From OAKS SSO by userName");
                #region Get User From Cookie
                ExtranetMembershipUser member = ExtranetMembershipContainer.Resolve<MembershipService>().CreateClass();
                // The JSON is deserialized but the search uses only userName; text that is not
                // valid JSON makes this line throw before the search runs.
                QUAVETECConnectUser quavetecUser = JsonConvert.DeserializeObject<QUAVETECConnectUser>(userIdentity);
                listOfmembers = ExtranetMembershipUser.GetCALLANIAUserDetailByUsernameLikeSearch(userName);

                sql.LogMesssage("List of members from Security Dll " + listOfmembers.Count);
                return listOfmembers;
                #endregion

               
            }
            return listOfmembers;
        }

        /// <summary>
        /// Search Member on behalf of odh username or quavetec number. Users may have another quavetec id assinged.
        /// </summary>
        /// <param name="quavetecUsername"></param>
        /// <param name="quavetecNumber"></param>
        /// <returns></returns>
        public static List<ExtranetMembershipUser> FindUsersByQUAVETECParameters(string quavetecUsername="",string quavetecNumber="")
        {
            // Both parameters default to empty strings, so a caller may pass either one; they
            // reach GetCALLANIAUserDetailByQUAVETECParametersLikeSearch unchanged, and it decides
            // how empty values match.
            CALLANIA.Enterprise.Security.Dal.SqlAuthorizationStoreClass sql = new CALLANIA.Enterprise.Security.Dal.SqlAuthorizationStoreClass();
            sql.LogMesssage("GetUser 1 by userName");
            string userIdentity = HttpContext.Current.Request["OHIDSSOAuthCookie"];
            sql.LogMesssage("GetUser 2 by userName");
            List<ExtranetMembershipUser> listGotFromParams = new List<ExtranetMembershipUser>();
            if ((userIdentity != null))
            {
                sql.LogMesssage("GetUser From OAKS SSO by userName");
                #region Get User From Cookie
                ExtranetMembershipUser member = ExtranetMembershipContainer.Resolve<MembershipService>().CreateClass();
                // As in FindUsersByUsersName, deserialization runs before the search, so text that
                // is not valid JSON throws even though the search ignores it.
                QUAVETECConnectUser quavetecUser = JsonConvert.DeserializeObject<QUAVETECConnectUser>(userIdentity);
                 listGotFromParams = ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECParametersLikeSearch(quavetecUsername, quavetecNumber);
                return listGotFromParams;                
                #endregion
               
            }
            return listGotFromParams;
        }


    }

    /// <summary>
    /// Name:      MembershipService 
    /// Purpose:   Extranet Service Created to create ExtranetMemberShip Class
    /// </summary>
    public class MembershipService : IMembershipService
    {

        /// <summary>
        /// Get User From Cache or Open ID
        /// </summary>
        /// <returns></returns>
        public ExtranetMembershipUser GetUser()
        {
            // With both GetUser() and GetUser(HttpContext context = null) in scope, C# binds this
            // no-argument call to the parameterless overload, since a candidate needing no default
            // arguments is preferred.
            return FactoryMembership.GetUser();
        }

        /// <summary>
        /// Get user from service on behalf of user name
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public ExtranetMembershipUser GetUser(string userName)
        {
            // Goes straight to the Membership provider, skipping the SSO and store lookups of
            // FactoryMembership.GetUser(string); a provider user of another type makes the cast
            // throw.
            return (ExtranetMembershipUser)Membership.GetUser(userName);

        }

        /// <summary>
        /// Creation of Custom Membership Provider Class
        /// </summary>
        /// <returns></returns>
        public ExtranetMembershipUser CreateClass()
        {
            // The factory every FactoryMembership lookup uses to create the object it then fills
            // in.
            return new ExtranetMembershipUser();
        }

        /// <summary>
        /// Servie To get User Sid
        /// </summary>
        /// <returns></returns>
        public string GetUserSid()
        {
            // A null user, possible only from the Membership fallback, yields an empty string.
            ExtranetMembershipUser member = GetUser();
            if (member == null)
                return string.Empty;
            // Prefers the provider key; when it is null, the QUAVETEC key filled by
            // FactoryMembership is returned instead.
            return member.ProviderUserKey == null ? member.ProviderUserKeyQUAVETEC : member.ProviderUserKey.ToString();
        }

        /// <summary>
        /// servie To Get User Name
        /// </summary>
        /// <returns></returns>
        public string GetUserName()
        {
            ExtranetMembershipUser member = GetUser();
            if (member == null)
                return string.Empty;
            // Prefers UserName and falls back to UserNameQUAVETEC only when it is null; an empty
            // UserName is returned as is.
            return member.UserName == null ? member.UserNameQUAVETEC : member.UserName;
        }
    }
}
