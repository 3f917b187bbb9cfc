/*
 * Tests of FactoryMembership's SSO-cookie, cached-identity and signed-in-name paths, the role and
 * authorization providers, and the management provider over the PostgreSQL store and its seed
 * rows. Request builds an HttpContext with an optional cookie (in a cookie or in the query), a
 * signed-in name and a session, and by default installs it as HttpContext.Current, which
 * FactoryMembership and the authorization fallback read. Helpers that must run outside a request
 * clear HttpContext.Current first. Tests that change the store use SecurityStoreTests.Unique names
 * and delete what they add, so the seeded rows other assertions rely on stay as they are.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using CALLANIA.Enterprise.Security;
using CALLANIA.Enterprise.Security.Dal;
using OBBEVEX.Internal.MVC.Common;
using Xunit;

namespace Security.Tests
{
    // FactoryMembership, ExtranetRoleProvider, ExtranetAuthorizationProvider and the SQL-store
    // side of ExtranetAuthorizationManagementProvider over the PostgreSQL store and the seed rows.
    public class SecurityProviderTests
    {
        /// <summary>
        /// The store's user key for jdoe. It reads back as ProviderUserKeyQUAVETEC whenever jdoe is
        /// found through the store rather than taken from a named cookie.
        /// </summary>
        const string JdoeSid = "11111111-1111-1111-1111-111111111111";

        // The SSO gateway's cookie: a JSON QUAVETECConnectUser.
        static string Cookie(string userName, string oaksId = "12345678", string mail = "john.doe@callania.test")
        {
            // Builds the JSON by concatenation with no escaping, so the arguments must not contain
            // quotes or backslashes. The "userid" claim carries the id and the emailaddress claim
            // carries the mail. An empty userName makes the provider fall back to these claims.
            return "{\"UserNameQUAVETEC\":\"" + userName + "\",\"ProviderUserKeyQUAVETEC\":\"sso-key\",\"Claims\":[{\"Type\":\"userid\",\"Value\":\""
                + oaksId + "\"},{\"Type\":\"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress\",\"Value\":\"" + mail + "\"}]}";
        }

        // A request as ASP.NET hands it over: the SSO cookie (in a cookie or the query), a signed-in name, a session.
        internal static HttpContext Request(string cookie = null, string signedIn = "", bool inQuery = false, bool current = true)
        {
            // The site's virtual and physical root, as the ASP.NET host sets them; without them Mono's web
            // configuration (which ConfigurationManager turns to while a request is current) cannot open.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            // Sets ".appPath", the physical-root counterpart of ".appVPath", to the test run's
            // base directory.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            // The third argument is the query string. The cookie JSON is URL-encoded there, and
            // the query stays empty when no cookie is given.
            var request = new HttpRequest("", "http://127.0.0.1/PCS/PCSMenu", inQuery && cookie != null ? "OHIDSSOAuthCookie=" + HttpUtility.UrlEncode(cookie) : "");
            // The cookie is added only when it is not in the query, so each request carries it in
            // at most one place.
            if (cookie != null && !inQuery) request.Cookies.Add(new HttpCookie("OHIDSSOAuthCookie", cookie));
            var context = new HttpContext(request, new HttpResponse(new StringWriter()));
            // User is always set. An empty name gives a GenericIdentity that is not authenticated,
            // which FactoryMembership treats as no signed-in user.
            context.User = new GenericPrincipal(new GenericIdentity(signedIn), new string[0]);
            // Attaches a fresh in-process session so the provider can write QUAVETECUserName. Each
            // call starts with an empty session.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("s", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            // With current false, the context is built but not installed, so GetUser(context) can
            // be tested apart from HttpContext.Current.
            HttpContext.Current = current ? context : null;
            return context;
        }

        /// <summary>
        /// Joins five fields with "|". A null field prints as nothing and the bool prints as True
        /// or False, so "jdoe|sso-key|||False" means the email and first name are empty.
        /// </summary>
        static string Show(ExtranetMembershipUser u)
        {
            return string.Join("|", u.UserNameQUAVETEC, u.ProviderUserKeyQUAVETEC, u.Email, u.FirstName, u.IsDomainUserQUAVETEC);
        }

        [Fact]
        public void FactoryMembership_GetUser_FromCookieClaimsOrSignedInName()
        {
            var context = Request(Cookie("jdoe"));
            // A named cookie is taken as it is: the cookie's name and key, no email or first name,
            // and no store lookup. The name is then saved in the session.
            Assert.Equal("jdoe|sso-key|||False", Show(FactoryMembership.GetUser()));
            Assert.Equal("jdoe", context.Session["QUAVETECUserName"]);
            Request(Cookie(""), inQuery: true);
            // An empty name in a cookie passed in the query makes the provider look up the userid
            // claim. The key and email come back, but the first name stays empty on this path.
            Assert.Equal("jdoe|" + JdoeSid + "|john.doe@callania.test||False", Show(FactoryMembership.GetUser()));
            Request(signedIn: "asmith");
            // With no cookie, the signed-in name is looked up in the store, which also fills the
            // first name.
            Assert.Equal("asmith|22222222-2222-2222-2222-222222222222|ann.smith@partner.test|Ann|False", Show(FactoryMembership.GetUser()));
            // MemberShipDetails reports the same name and key as FactoryMembership.GetUser.
            Assert.Equal("asmith", new MemberShipDetails().GetUserName());
            Assert.Equal("22222222-2222-2222-2222-222222222222", new MemberShipDetails().GetUserSid());
        }

        [Fact]
        public void FactoryMembership_GetUserOfAContextAndByName()
        {
            // The lookup reads the signed-in name from the context passed in, not from
            // HttpContext.Current. This signed-in path is the only one shown to report
            // IsDomainUserQUAVETEC as True.
            Assert.Equal("jdoe|" + JdoeSid + "|john.doe@callania.test|John|True", Show(FactoryMembership.GetUser(Request(signedIn: "jdoe", current: false))));
            var context = Request(Cookie(""));
            // Passing the context to GetUser behaves like the current-request path, including
            // writing the session name.
            Assert.Equal("jdoe|" + JdoeSid + "|john.doe@callania.test||False", Show(FactoryMembership.GetUser(context)));
            Assert.Equal("jdoe", context.Session["QUAVETECUserName"]);

            Request(Cookie("asmith", "72345678", "ann.smith@partner.test"));
            Assert.Equal("asmith|sso-key|||False", Show(FactoryMembership.GetUser("asmith"))); // the cookie's own user; OAKS id 7... is external
            // A name other than the cookie's is looked up in the store, and that lookup reports a
            // domain user.
            Assert.True(FactoryMembership.GetUser("jdoe").IsDomainUserQUAVETEC);                 // another user: looked up
            Request(Cookie(""));
            Assert.Equal("jdoe|" + JdoeSid + "||John|False", Show(FactoryMembership.GetUser("ignored")));      // no name in the cookie: its claims
            Request();
            // The lookup ignores case: "BNEW" finds the stored lowercase name and returns it in
            // that form.
            Assert.Equal("bnew|33333333-3333-3333-3333-333333333333|bob.new@partner.test|Bob|False", Show(FactoryMembership.GetUser("BNEW")));
            // An unknown name gives a user object with a null name, not a null user.
            Assert.Null(FactoryMembership.GetUser("nobody").UserNameQUAVETEC);
            Request("{\"UserNameQUAVETEC\":\"jdoe\"}");
            Assert.Equal("jdoe||||False", Show(FactoryMembership.GetUser("jdoe")));                     // the cookie's own user, without claims

            // Outside a request, the identity an SSO request cached; neither a cookie nor a signed-in name: no user name.
            MemoryCache.Default.Set("QUAVETECUserIdentity", Cookie(""), DateTimeOffset.Now.AddMinutes(1));
            // The try/finally removes the cache entry so it cannot reach the later Request() check
            // or other tests.
            try
            {
                // With no current request, both GetUser() and GetUser(null) read the cached
                // identity and resolve its claims as a cookie would.
                HttpContext.Current = null;
                Assert.Equal("jdoe|" + JdoeSid + "|john.doe@callania.test||False", Show(FactoryMembership.GetUser()));
                Assert.Equal("jdoe|" + JdoeSid + "|john.doe@callania.test||False", Show(FactoryMembership.GetUser((HttpContext)null)));
            }
            finally { MemoryCache.Default.Remove("QUAVETECUserIdentity"); }
            Request();
            // With no cookie, no signed-in name and no cached identity, the user name is an empty
            // string.
            Assert.Equal("", new MemberShipDetails().GetUserName());
        }

        [Fact]
        public void FactoryMembership_FindsUsersOnlyWithTheSsoCookie()
        {
            Request(Cookie("jdoe"));
            // With the SSO cookie present, the searches query the store. An email search on
            // "partner.test" returns both partner users in name order.
            Assert.Equal(new[] { "asmith", "bnew" }, FactoryMembership.FindUsersByEmail("partner.test").Select(u => u.UserNameQUAVETEC));
            // A partial name, "smit", matches on the display name.
            Assert.Equal("Ann Smith", FactoryMembership.FindUsersByUsersName("smit").Single().RelativeDistinguishedNameQUAVETEC);
            // Part of the id, "7234", is enough to find the user.
            Assert.Equal("asmith", FactoryMembership.FindUsersByQUAVETECParameters("", "7234").Single().UserNameQUAVETEC);
            Request(signedIn: "jdoe");
            // With only a signed-in name and no cookie, each search returns an empty result.
            Assert.Empty(FactoryMembership.FindUsersByEmail("partner.test"));
            Assert.Empty(FactoryMembership.FindUsersByUsersName("smit"));
            Assert.Empty(FactoryMembership.FindUsersByQUAVETECParameters("", "7234"));
        }

        /// <summary>
        /// Clears HttpContext.Current before returning the configured Roles.Provider, so its calls
        /// run outside any request left by an earlier test.
        /// </summary>
        static ExtranetRoleProvider RoleProvider()
        {
            HttpContext.Current = null;
            return (ExtranetRoleProvider)Roles.Provider;
        }

        [Fact]
        public void RoleProvider_AnswersFromTheStore()
        {
            var p = RoleProvider();
            Assert.Equal("PCS", p.ApplicationName);
            Assert.True(p.IsUserInRole("jdoe", "Manager"));
            Assert.False(p.IsUserInRole("asmith", "Manager"));
            // GetSqlRolesForUser returns the roles in store order, not sorted.
            Assert.Equal(new[] { "Manager", "Reader", "Member" }, p.GetSqlRolesForUser("PCS", "jdoe"));
            Assert.True(p.RoleExists("Member"));
            // RoleExists is case-sensitive: "manager" does not match "Manager".
            Assert.False(p.RoleExists("manager"));
            string user = SecurityStoreTests.Unique("r");
            // A unique user name means reruns and other tests cannot clash on this assignment.
            p.AddUsersToRoles(new[] { user }, new[] { "Admin" });
            Assert.True(p.IsUserInRole(user, "Admin"));
            p.RemoveUsersFromRoles(new[] { user }, new[] { "Admin" });
            Assert.False(p.IsUserInRole(user, "Admin"));
            Assert.Equal(new[] { "asmith", "jdoe" }, p.GetUsersInRole("Reader").OrderBy(u => u));
            string role = SecurityStoreTests.Unique("Gone");
            // A role created straight through the store class is seen by the provider, so the
            // provider does not cache its role list.
            new SqlAuthorizationStoreClass("AspNetSQLProvider").CreateRoleForApplication("PCS", role);
            string[] all = p.GetAllRoles();
            // GetAllRoles lists the new role and Admin but not Member, even though RoleExists
            // reports Member.
            Assert.True(all.Contains(role) && all.Contains("Admin") && !all.Contains("Member"));
            // With throwOnPopulatedRole true, a role that still has users is refused.
            Assert.Contains("not empty", Assert.Throws<ProviderException>(() => p.DeleteRole("Reader", true)).Message);
            Assert.True(p.DeleteRole(role, true));
            Assert.False(p.RoleExists(role));
        }

        [Fact]
        public void RoleProvider_RejectsBadNamesAndWorksOnlyInitialized()
        {
            var p = RoleProvider();
            // IsUserInRole wraps the ArgumentException for an empty role or a comma in a name
            // inside a ProviderException. RoleExists, DeleteRole and AddUsersToRoles throw the
            // ArgumentException directly.
            Assert.IsType<ArgumentException>(Assert.Throws<ProviderException>(() => p.IsUserInRole("jdoe", "")).InnerException);
            Assert.IsType<ArgumentException>(Assert.Throws<ProviderException>(() => p.IsUserInRole("a,b", "Reader")).InnerException);
            Assert.Throws<ArgumentException>(() => p.RoleExists("a,b"));
            Assert.Throws<ArgumentException>(() => p.DeleteRole("", false));
            Assert.Throws<ArgumentException>(() => p.AddUsersToRoles(new[] { "x,y" }, new[] { "Reader" }));
            Assert.Contains("does not exist", Assert.Throws<ProviderException>(() => p.RemoveUsersFromRoles(new[] { "jdoe" }, new[] { "NoSuchRole" })).Message);
            // asmith still holds only Reader in the store after the calls above.
            Assert.Equal(new[] { "Reader" }, new SqlAuthorizationStoreClass("AspNetSQLProvider").GetAllRolesByUserAndApplication("PCS", "asmith"));

            var bare = new ExtranetRoleProvider();
            // Before Initialize, IsUserInRole wraps the "not initialized" error, RoleExists throws
            // ProviderException, and a null config is rejected outright.
            Assert.Contains("not initialized", Assert.Throws<ProviderException>(() => bare.IsUserInRole("jdoe", "Reader")).InnerException.Message);
            Assert.Throws<ProviderException>(() => bare.RoleExists("Reader"));
            Assert.Throws<ArgumentNullException>(() => bare.Initialize("x", null));
        }

        static ExtranetAuthorizationProvider AuthProvider()
        {
            var p = new ExtranetAuthorizationProvider();
            // applicationName is required, as the last assert of FallsBackToTheCurrentUser shows.
            p.Initialize("auth", new NameValueCollection { { "applicationName", "PCS" } });
            return p;
        }

        [Fact]
        public void AuthorizationProvider_ChecksOperationsAndRoles()
        {
            var p = AuthProvider();
            Request(signedIn: "asmith");
            // Results come back in request order, one per name. An unknown operation gives False
            // instead of throwing.
            var ops = p.AreOperationsAuthorized("jdoe", new List<string> { "ViewComplaint", "CloseComplaint", "Unknown" }, AuthorizationMode.Identifier);
            Assert.Equal("ViewComplaint=True CloseComplaint=False Unknown=False", string.Join(" ", ops.Select(o => o.Key + "=" + o.Value)));
            // The last argument names the user to check. Without it, the signed-in user is
            // checked.
            var roles = p.IsUserInRoles("id", "PCS", new List<string> { "Reader", "Admin" }, AuthorizationMode.Identifier, "jdoe");
            Assert.Equal("Reader=True Admin=False", string.Join(" ", roles.Select(o => o.Key + "=" + o.Value)));
        }

        [Fact]
        public void AuthorizationProvider_FallsBackToTheCurrentUser()
        {
            var p = AuthProvider();
            Request(signedIn: "asmith");
            // A null list means every operation of the application, in store order.
            var all = p.AreOperationsAuthorized("jdoe", null, AuthorizationMode.UserName);
            Assert.Equal("ViewComplaint=True EditComplaint=True CloseComplaint=False", string.Join(" ", all.Select(o => o.Key + "=" + o.Value)));
            // An empty user name falls back to the signed-in asmith, who lacks EditComplaint. An
            // empty list also means every operation.
            var mine = p.AreOperationsAuthorized("", new List<string>(), AuthorizationMode.Identifier);
            Assert.Equal("ViewComplaint=True EditComplaint=False CloseComplaint=False", string.Join(" ", mine.Select(o => o.Key + "=" + o.Value)));
            // A name repeated in the list is refused.
            Assert.Throws<ProviderException>(() => p.AreOperationsAuthorized("jdoe", new List<string> { "Login", "Login" }, AuthorizationMode.Identifier));

            // With no user argument, the signed-in asmith is checked.
            var roles = p.IsUserInRoles("id", "PCS", new List<string> { "Reader", "Manager" }, AuthorizationMode.UserName);
            Assert.Equal("Reader=True Manager=False", string.Join(" ", roles.Select(o => o.Key + "=" + o.Value)));
            // An empty application name gives False rather than an error.
            Assert.False(p.IsUserInRoles("id", "", new List<string> { "Reader" }, AuthorizationMode.Identifier, "jdoe")["Reader"]);
            // An empty id and a null role list are both refused.
            Assert.Throws<ProviderException>(() => p.IsUserInRoles("", "PCS", new List<string>(), AuthorizationMode.Identifier));
            Assert.Throws<ProviderException>(() => p.IsUserInRoles("id", "PCS", null, AuthorizationMode.Identifier));
            Request(signedIn: "nobody");
            // A signed-in name unknown to the store gives the "may not be null" error.
            Assert.Contains("may not be null", Assert.Throws<ProviderException>(() => p.AreOperationsAuthorized("", null, AuthorizationMode.Identifier)).Message);
            Assert.Throws<ProviderException>(() => new ExtranetAuthorizationProvider().Initialize("auth", new NameValueCollection()));
        }

        static ExtranetAuthorizationManagementProvider Management()
        {
            // Runs outside a request, and points the provider at the AspNetSQLProvider connection.
            HttpContext.Current = null;
            var p = new ExtranetAuthorizationManagementProvider();
            p.Initialize("mgmt", new NameValueCollection { { "connectionStringName", "AspNetSQLProvider" } });
            return p;
        }

        [Fact]
        public void ManagementProvider_ManagesTheSqlStore()
        {
            var p = Management();
            string app = SecurityStoreTests.Unique("M");
            // The application gets a unique name so reruns do not clash. The last argument is null
            // in every create and update here.
            Assert.True(p.CreateApplication(app, "managed", "2", null));
            // ApplicationExists ignores case, while GetApplication does not: "pcs" returns null.
            Assert.True(p.ApplicationExists(app.ToLower()));
            // The version reads back as 1 although "2" was passed.
            Assert.Equal("managed|1", p.GetApplication(app).Description + "|" + p.GetApplication(app).Version);
            p.UpdateApplication(app, "managed 2", "3", null);
            Assert.Equal("managed 2", p.ListApplications().Single(a => a.Name == app).Description);
            var store = new SqlAuthorizationStoreClass("AspNetSQLProvider");
            // Operations are added through the store class with identifiers 5 and 6. The provider
            // then finds them by name or by identifier.
            store.CreateOperation(app, "Read", "read it", 5);
            store.CreateOperation(app, "Write", "write it", 6);

            Assert.True(p.OperationNameExists(app, "Read") && p.OperationIdentifierExists(app, 6) && p.OperationExists(app, "Write", 0));
            Assert.False(p.OperationIdentifierExists(app, 7));
            // Operations are listed in identifier order as "name:identifier".
            Assert.Equal(new[] { "Read:5", "Write:6" }, p.ListApplicationOperations(app).Select(o => o.Name + ":" + o.Identifier));
            p.UpdateOperation(app, "Read", "read again", 5);
            Assert.Equal("read again", p.GetOperation(app, "Read").Description);

            // The fourth argument lists operations that the task holds.
            Assert.True(p.CreateTask(app, "Edit", "editing", new List<string>(), new List<string> { "Read", "Write" }));
            // As the next lines show, the names in the third list become tasks of their own, and
            // no task named "Bulk" is made.
            Assert.True(p.CreateTask(app, "Bulk", "bulk", new List<string> { "B1", "B2" }, new List<string> { "Write" }));
            // With false, only names are listed, in name order. With true, each task's operations
            // are included.
            Assert.Equal(new[] { "B1", "B2", "Edit" }, p.ListApplicationTasks(app, false).Select(t => t.Name));
            Assert.Equal("Read,Write", string.Join(",", p.ListApplicationTasks(app, true).Single(t => t.Name == "Edit").OperationNames));
            Assert.True(p.TaskExists(app, "B1") && !p.TaskExists(app, "Bulk"));
            // UpdateTask replaces the operation list, so Edit keeps only Write.
            p.UpdateTask(app, "Edit", "editing 2", new List<string>(), new List<string> { "Write" });
            var edit = p.GetTask(app, "Edit", true);
            Assert.Equal("editing 2|Write", edit.Description + "|" + string.Join(",", edit.OperationNames));
            Assert.True(p.DeleteTask(app, "B2"));

            // The fifth list holds task names and the sixth holds operation names.
            Assert.True(p.CreateRole(app, "Editor", "", null, new List<string> { "Edit" }, new List<string>()));
            Assert.True(p.CreateRole(app, "Bulker", "", null, new List<string> { "B1" }, new List<string> { "Write" }));
            Assert.True(p.RoleExists(app, "Editor"));
            p.UpdateRole(app, "Editor", "edits", null, new List<string> { "Edit" }, new List<string>());
            var role = p.GetRole(app, "Editor", true);
            // With true, operations are expanded through the role's tasks. Editor has no direct
            // operations, and its task Edit now holds only Write, so the result is "Write".
            Assert.Equal("edits|Edit|Write", role.Description + "|" + string.Join(",", role.TaskNames) + "|" + string.Join(",", role.OperationNames));
            Assert.Equal(new[] { "Bulker", "Editor" }, p.ListApplicationRoles(app, false).Select(r => r.Name));

            // Each call replaces the user's roles, so after the second call only Editor remains.
            Assert.True(p.SetUserApplicationRoles("asmith", app, new List<string> { "Editor", "Bulker" }));
            Assert.True(p.SetUserApplicationRoles("asmith", app, new List<string> { "Editor" }));
            Assert.Equal(new[] { "Editor" }, p.ListUserApplicationRoles("asmith", app, true).Select(r => r.Name));
            Assert.Contains(p.GetSelectedApplicationRoleRefList("asmith"), r => r.ApplicationName == app && r.Name == "Editor");
            // Each user listed for the role comes back with the email the store holds.
            Assert.Equal("asmith|ann.smith@partner.test", string.Join(",", p.ListApplicationRoleUsers("Editor", app).Select(u => u.UserNameQUAVETEC + "|" + u.Email)));

            // Cleanup deletes the role, then the operation, then the application, leaving the
            // store as it was seeded.
            Assert.True(p.DeleteRole(app, "Bulker"));
            Assert.True(p.DeleteOperation(app, "Write"));
            Assert.False(p.OperationNameExists(app, "Write"));
            Assert.True(p.DeleteApplication(app));
            Assert.False(p.ApplicationExists(app));
        }

        [Fact]
        public void ManagementProvider_ReportsUnknownApplicationsAndDuplicates()
        {
            var p = Management();
            // Returns the inner message when the ProviderException wraps another exception, and
            // the outer message otherwise, so each assert can check the text that names the cause.
            Func<Func<object>, string> error = f => { var ex = Assert.Throws<ProviderException>(() => f()); return ex.InnerException == null ? ex.Message : ex.InnerException.Message; };
            Assert.Contains("already exists", error(() => p.CreateApplication("PCS", "", "", null)));
            Assert.Contains("does not exist", error(() => p.UpdateApplication("Nope", "", "", null)));
            Assert.Null(p.GetApplication("pcs"));
            Assert.Contains("not defined", error(() => p.OperationNameExists("Nope", "Read")));
            Assert.Contains("not defined", error(() => p.GetOperation("PCS", "Nope")));
            Assert.Contains("not defined", error(() => p.UpdateOperation("PCS", "Nope", "", 9)));
            Assert.Contains("not defined", error(() => p.TaskExists("Nope", "Review")));
            Assert.Contains("already defined", error(() => p.CreateTask("PCS", "Review", "", new List<string>(), new List<string>())));
            Assert.Contains("not defined", error(() => p.GetTask("PCS", "Nope", false)));
            Assert.Contains("already defined", error(() => p.CreateRole("PCS", "Reader", "", null, new List<string>(), new List<string>())));
            Assert.Contains("not defined", error(() => p.DeleteRole("PCS", "Nope")));
            // An unknown role in the list refuses the whole replacement.
            Assert.Contains("does not exist", error(() => p.SetUserApplicationRoles("jdoe", "PCS", new List<string> { "Nope" })));
            // A comma in the user name is refused.
            Assert.Contains("commas", error(() => p.ListUserApplicationRoles("a,b", "PCS", false)));
            Assert.Contains("not defined", error(() => p.ListUserApplicationRoles("jdoe", "Nope", false)));
            Assert.Contains("Role Nope does not exist", error(() => p.GetRole("PCS", "Nope", false)));
            // None of the failed calls above changed jdoe's roles. The store class lists Manager
            // and Reader, without the Member that GetSqlRolesForUser also reports.
            Assert.Equal(new[] { "Manager", "Reader" }, new SqlAuthorizationStoreClass("AspNetSQLProvider").GetAllRolesByUserAndApplication("PCS", "jdoe"));
        }
    }
}
