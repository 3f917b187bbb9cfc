// The CALLANIA.Enterprise.Security providers wired to the local stand-ins (App.config), one call each.
//   SecurityExample.exe [application] [operation] [user] [role] [delegation group]
// What a call needs and is missing (application, operation, task, role, role member, group) is created first.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.Linq;
using System.Web.Security;
using APIControllers.Models;
using CALLANIA.Enterprise.Security;

namespace SecurityExample
{
    static class Program
    {
        // As a caller does: a new provider, initialized with its name and its settings (its App.config section).
        static T Create<T>(string applicationName = null) where T : ProviderBase, new()
        {
            var settings = new NameValueCollection((NameValueCollection)ConfigurationManager.GetSection(typeof(T).Name));
            if (applicationName != null) settings["applicationName"] = applicationName;
            var provider = new T();
            provider.Initialize(typeof(T).Name, settings);
            return provider;
        }

        static void Main(string[] args)
        {
            Func<int, string, string> arg = (i, d) => args.Length > i ? args[i] : d;
            string app = arg(0, "Reports"), op = arg(1, "ViewReport"), user = arg(2, "jdoe@callania.local"),
                   role = arg(3, "ReportReader"), group = arg(4, "Seeded Delegates"), task = op + " task";

            // The security store (SQL) keeps applications, tasks and roles; a new operation also goes to the AzMan store
            // (bin/azman-store.xml, built from db/azman-store.xml), whose application is renewed with the SQL one.
            var mgmt = Create<ExtranetAuthorizationManagementProvider>();
            var api = Create<APIManagementprovider>();
            if (!mgmt.ApplicationExists(app))
            {
                if (api.ApplicationExists(app)) api.DeleteApplication(app);
                mgmt.CreateApplication(app, "Security example", "1", null);
            }
            if (!api.ApplicationExists(app)) api.CreateApplication(app, "Security example", "1", null);
            if (!mgmt.OperationNameExists(app, op))
                mgmt.CreateOperation(app, op, "Example operation", mgmt.ListApplicationOperations(app).Select(o => o.Identifier).DefaultIfEmpty().Max() + 1);
            if (!mgmt.TaskExists(app, task)) mgmt.CreateTask(app, task, "", new List<string>(), new List<string> { op });
            if (!mgmt.RoleExists(app, role)) mgmt.CreateRole(app, role, "", null, new List<string> { task }, new List<string>());
            Console.WriteLine("ExtranetAuthorizationManagementProvider.ListApplicationOperations({0}): {1}", app,
                string.Join(", ", mgmt.ListApplicationOperations(app).Select(o => o.Name + " #" + o.Identifier)));
            Console.WriteLine("APIManagementprovider.ListApplicationOperations({0}) [AzMan store]: {1}", app,
                string.Join(", ", api.ListApplicationOperations(app).Select(o => o.Name + " #" + o.Identifier)));
            Console.WriteLine("APIManagementprovider.GetAuthToken({0}) [token service]: {1}", user,
                api.GetAuthToken(new Reservation { Id = 1, Name = user, StartLocation = "example-secret" }));

            // The role provider is made by System.Web from <roleManager>, as in the site.
            var roles = Roles.Provider;
            Roles.ApplicationName = app;
            if (!roles.IsUserInRole(user, role)) roles.AddUsersToRoles(new[] { user }, new[] { role });
            Console.WriteLine("ExtranetRoleProvider.IsUserInRole({0}, {1}): {2}", user, role, roles.IsUserInRole(user, role));

            var auth = Create<ExtranetAuthorizationProvider>(app);
            Console.WriteLine("ExtranetAuthorizationProvider.AreOperationsAuthorized({0}, {1}): {2}", user, op,
                string.Join(", ", auth.AreOperationsAuthorized(user, new List<string> { op }, AuthorizationMode.Identifier).Select(r => r.Key + "=" + r.Value)));

            var delegation = Create<ExtranetDelegationManagementProvider>();
            if (!delegation.DelegationGroupExists(group))
                delegation.CreateDelegationGroup(group, "Security example", new List<string> { app }, new List<string> { user });
            var g = delegation.GetDelegationGroup(group);
            Console.WriteLine("ExtranetDelegationManagementProvider.GetDelegationGroup({0}): applications {1}; members {2}", group,
                string.Join(", ", g.ApplicationNameList), string.Join(", ", g.MemberNameList));
        }
    }
}
