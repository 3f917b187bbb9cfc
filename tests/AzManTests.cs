/*
 * Drives the authorization management providers against an XML role store and checks both their
 * answers and the raw XML they leave in the file. Each test goes through Provider, which copies
 * the empty store over one shared file and initializes a provider on the AzManStore connection
 * string name. The extranet tests then open a second provider on the same name, so the first one's
 * data is visible to it. App and Members reload the file from disk on every call, so assertions
 * see what was saved at that moment. Failures are checked by ProviderException text, with Messages
 * flattening wrapped exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using APIControllers.Models;
using CALLANIA.Enterprise.Security;
using Xunit;

namespace Security.Tests
{
    // APIManagementprovider and the AzMan steps of ExtranetAuthorizationManagementProvider over the
    // XML store of stubs/AzRoles (connection string AzManStore in app.config), and GetAuthToken over stubs/AuthApi.
    public class AzManTests
    {
        /// <summary>
        /// Shared by every test and overwritten by each, so two tests running at once would clobber
        /// each other's store.
        /// </summary>
        static readonly string StorePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "azman-test-store.xml");

        // Every test starts from the shipped empty store.
        static T Provider<T>() where T : AuthorizationManagementProvider, new()
        {
            // Overwrite is true so the previous test's file is replaced; the source sits one
            // folder above the output folder, so a changed build layout breaks every test here.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../data/azman-store.xml"), StorePath, true);
            var p = new T();
            // The file is replaced before the provider exists, so whatever it reads at start-up is
            // the empty store.
            p.Initialize("azman", new NameValueCollection { { "connectionStringName", "AzManStore" } });
            return p;
        }

        static XElement App(string name)
        {
            // Single throws unless exactly one application has this exact Name; this match is
            // case-sensitive, unlike the provider's own lookups, which the tests call with other
            // casing.
            return XDocument.Load(StorePath).Root.Elements("AzApplication").Single(e => (string)e.Attribute("Name") == name);
        }

        static string Messages(Exception ex)
        {
            var s = "";
            // Joins every message down the InnerException chain with " | ", so a Contains check
            // passes whether the text is on the thrown exception or a wrapped one; Outer wrapping
            // Inner gives "Outer | Inner | ".
            for (; ex != null; ex = ex.InnerException) s += ex.Message + " | ";
            return s;
        }

        [Fact]
        public void ApiProvider_KeepsApplicationsOperationsTasksAndRolesInTheStore()
        {
            var p = Provider<APIManagementprovider>();
            // Each call refers to what the earlier ones created: the task lists operation Read,
            // and the role lists task Review and operation Read.
            Assert.True(p.CreateApplication("Claims", "Claims app", "2", new Dictionary<string, string> { { "owner", "ops" } }));
            Assert.True(p.CreateOperation("Claims", "Read", "read claims", 1));
            Assert.True(p.CreateTask("Claims", "Review", "review", null, new List<string> { "Read" }));
            Assert.True(p.CreateRole("Claims", "Clerk", "clerk", null, new List<string> { "Review" }, new List<string> { "Read" }));

            var app = p.ListApplications().Single();
            Assert.Equal(new[] { "Claims", "Claims app", "2" }, new[] { app.Name, app.Description, app.Version });
            // Lookups ignore case: the application is asked for as "claims" and the operation as
            // "READ".
            Assert.Equal(1, p.GetOperation("claims", "READ").Identifier);
            // The true flag fills in child names; as the task listing test shows, with false they
            // come back empty.
            Assert.Equal(new[] { "Read" }, p.GetTask("Claims", "Review", true).OperationNames);
            var role = p.ListApplicationRoles("Claims", true).Single();
            Assert.Equal(new[] { "Clerk", "Review", "Read" }, new[] { role.Name, role.TaskNames.Single(), role.OperationNames.Single() });

            // The properties are kept as a SerializableDictionary in the store file's ApplicationData.
            var data = (string)App("Claims").Element("ApplicationData");
            // ApplicationData holds the dictionary as XML text, so the element is read as a string
            // and deserialized a second time, after trimming any leading U+FEFF character.
            var dict = (SerializableDictionary<string, string>)new XmlSerializer(typeof(SerializableDictionary<string, string>))
                .Deserialize(new StringReader(data.TrimStart('\uFEFF')));
            Assert.Equal("ops", dict["owner"]);
            Assert.True(p.DeleteApplication("Claims"));
            Assert.Empty(p.ListApplications());
        }

        [Fact]
        public void Applications_PropertiesDuplicatesUnknownNamesAndScopes()
        {
            var p = Provider<APIManagementprovider>();
            // Created with null properties; the next check expects no ApplicationData element at
            // all.
            p.CreateApplication("A", "a", "1", null);
            Assert.Null(App("A").Element("ApplicationData"));
            // Update finds the application as "a" although it was created as "A", and then writes
            // the properties.
            p.UpdateApplication("a", "a2", "3", new Dictionary<string, string> { { "k", "v" } });
            Assert.Contains("<Key>", (string)App("A").Element("ApplicationData") ?? "");
            // Null properties on update clear the data; the ?? "" in the check accepts either an
            // empty or an absent element.
            p.UpdateApplication("A", "a3", "4", null);
            Assert.Equal("", (string)App("A").Element("ApplicationData") ?? "");
            Assert.Equal("a3", p.ListApplications().Single().Description);

            // The duplicate check ignores case, so "a" clashes with "A".
            Assert.Contains("already exists", Messages(Assert.Throws<ProviderException>(() => p.CreateApplication("a", "", "", null))));
            Assert.Contains("Application Nope is not defined", Messages(Assert.Throws<ProviderException>(() => p.ListApplicationOperations("Nope"))));
            Assert.Contains("does not exist", Messages(Assert.Throws<ProviderException>(() => p.UpdateApplication("Nope", "", "", null))));
            Assert.Contains("does not exist", Messages(Assert.Throws<ProviderException>(() => p.DeleteApplication("Nope"))));
            // Scope calls throw NotSupportedException even for an existing application.
            Assert.Throws<NotSupportedException>(() => p.CreateScope("A", "s"));
            Assert.Throws<NotSupportedException>(() => p.DeleteScope("A", "s"));
            Assert.Throws<NotSupportedException>(() => p.ListApplicationScopes());
        }

        [Fact]
        public void Operations_NameAndIdentifierRules()
        {
            var p = Provider<APIManagementprovider>();
            p.CreateApplication("A", "", "", null);
            p.CreateOperation("A", "Read", "r", 5);
            p.CreateOperation("A", "Write", "w", 7);
            // Name and identifier must belong to the same operation: Read is 5, so (Read, 7) is
            // false although Write holds 7.
            Assert.True(p.OperationExists("A", "read", 5));
            Assert.False(p.OperationExists("A", "Read", 7));
            Assert.True(p.OperationNameExists("A", "WRITE"));
            Assert.True(p.OperationIdentifierExists("A", 7));
            Assert.False(p.OperationIdentifierExists("A", 9));
            // A clash on either key refuses creation: "read" repeats a name with case ignored, and
            // identifier 7 repeats Write's.
            Assert.Contains("already defined", Assert.Throws<ProviderException>(() => p.CreateOperation("A", "read", "", 9)).Message);
            Assert.Contains("already defined", Assert.Throws<ProviderException>(() => p.CreateOperation("A", "Other", "", 7)).Message);

            Assert.True(p.UpdateOperation("A", "Read", "r2", 5));   // keeps its own identifier
            // Moving Read onto 7 is refused because Write holds it, and the message names the
            // taken identifier.
            Assert.Contains("Another operation with identifier 7", Assert.Throws<ProviderException>(() => p.UpdateOperation("A", "Read", "", 7)).Message);
            Assert.True(p.UpdateOperation("A", "Read", "r3", 6));
            // Read and Write come back in that order with Read's last successful update applied
            // (r3, 6); the refused move to 7 left no trace.
            Assert.Equal(new[] { "Read:6:r3", "Write:7:w" }, p.ListApplicationOperations("A").Select(o => o.Name + ":" + o.Identifier + ":" + o.Description));

            // A deleted operation also leaves the tasks that used it.
            p.CreateTask("A", "T", "", null, new List<string> { "Read", "Write" });
            Assert.True(p.DeleteOperation("A", "Read"));
            Assert.Equal(new[] { "Write" }, p.GetTask("A", "T", true).OperationNames);
            // After deletion, both a lookup and a second delete report the name as not defined,
            // possibly only in a wrapped exception, hence Messages.
            Assert.Contains("not defined", Messages(Assert.Throws<ProviderException>(() => p.GetOperation("A", "Read"))));
            Assert.Contains("not defined", Messages(Assert.Throws<ProviderException>(() => p.DeleteOperation("A", "Read"))));
        }

        [Fact]
        public void TasksAndRoles_ShareOneCollectionAndRefuseLoops()
        {
            var p = Provider<APIManagementprovider>();
            p.CreateApplication("A", "", "", null);
            // Hierarchy used below: task Inner holds Read, task Outer holds Inner, role Base holds
            // Inner, and role Admin holds role Base, task Outer and operation Read.
            p.CreateOperation("A", "Read", "", 1);
            p.CreateTask("A", "Inner", "", null, new List<string> { "Read" });
            p.CreateTask("A", "Outer", "o", new List<string> { "Inner" }, null);
            p.CreateRole("A", "Base", "", null, new List<string> { "Inner" }, null);
            p.CreateRole("A", "Admin", "", new List<string> { "Base" }, new List<string> { "Outer" }, new List<string> { "Read" });

            // Roles are left out of the task listing even though tasks and roles share one
            // collection.
            Assert.Equal(new[] { "Inner", "Outer" }, p.ListApplicationTasks("A", false).Select(t => t.Name));
            // Index 1 is Outer: with false its child names are not filled in; with true TaskNames
            // holds Inner.
            Assert.Empty(p.ListApplicationTasks("A", false)[1].TaskNames);
            Assert.Equal(new[] { "Inner" }, p.ListApplicationTasks("A", true)[1].TaskNames);
            // Role lookup also ignores case ("admin").
            var admin = p.GetRole("A", "admin", true);
            Assert.Equal(new[] { "Outer", "Base", "Read" }, new[] { admin.TaskNames.Single(), admin.RoleNames.Single(), admin.OperationNames.Single() });
            Assert.True(p.RoleExists("A", "Admin"));
            Assert.False(p.TaskExists("A", "Admin"));

            // A role cannot take a task's name; a task is not a role and the other way round.
            Assert.Contains("must not be the same as Task names", Assert.Throws<ProviderException>(() => p.CreateRole("A", "inner", "", null, null, null)).Message);
            // A role name also collides with another role regardless of case.
            Assert.Contains("already defined", Assert.Throws<ProviderException>(() => p.CreateRole("A", "base", "", null, null, null)).Message);
            Assert.Contains("is a role definition", Assert.Throws<ProviderException>(() => p.GetTask("A", "Admin", false)).Message);
            Assert.Contains("not a task", Assert.Throws<ProviderException>(() => p.GetRole("A", "Inner", false)).Message);

            // Making Inner a child of itself through Outer is refused and leaves the store as it was.
            Assert.Contains("Possible loop", Assert.Throws<ProviderException>(() => p.UpdateTask("A", "Inner", "", new List<string> { "Outer" }, null)).Message);
            Assert.Equal(new[] { "Read" }, p.GetTask("A", "Inner", true).OperationNames);
            // The same loop check covers roles: Admin already contains Base, so making Admin a
            // member of Base would close a cycle.
            Assert.Contains("Possible loop", Assert.Throws<ProviderException>(() => p.UpdateRole("A", "Base", "", new List<string> { "Admin" }, null, null)).Message);

            // A null role list removes Base from Admin, and the task list is replaced, Outer by
            // Inner.
            Assert.True(p.UpdateRole("A", "Admin", "boss", null, new List<string> { "Inner" }, null));
            admin = p.GetRole("A", "Admin", true);
            Assert.Equal(new[] { "boss", "Inner" }, new[] { admin.Description, admin.TaskNames.Single() });
            Assert.Empty(admin.RoleNames);
            // The new description is checked in the file itself, as the Description attribute of
            // the AzRole element.
            Assert.Equal("boss", (string)App("A").Elements("AzRole").Single(r => (string)r.Attribute("Name") == "Admin").Attribute("Description"));

            // Likewise for tasks: null child tasks empties Outer's TaskNames, and its operations
            // become Read.
            Assert.True(p.UpdateTask("A", "Outer", "o2", null, new List<string> { "Read" }));
            Assert.Equal(new[] { "Read" }, p.GetTask("A", "Outer", true).OperationNames);
            Assert.Empty(p.GetTask("A", "Outer", true).TaskNames);
            Assert.True(p.DeleteRole("A", "Admin"));
            Assert.True(p.DeleteTask("A", "Outer"));
            // Only Base remains among the roles, and the file no longer holds an AzRole named
            // Admin.
            Assert.Equal(new[] { "Base" }, p.ListApplicationRoles("A", false).Select(r => r.Name));
            Assert.Empty(App("A").Elements("AzRole").Where(r => (string)r.Attribute("Name") == "Admin"));
            Assert.Contains("not defined", Messages(Assert.Throws<ProviderException>(() => p.DeleteRole("A", "Admin"))));
            // TaskExists throws rather than returning false when the application itself is
            // unknown.
            Assert.Contains("not defined", Messages(Assert.Throws<ProviderException>(() => p.TaskExists("Nope", "T"))));
        }

        /// <summary>
        /// Both names must be known to the membership store the provider consults, or the user
        /// tests below fail.
        /// </summary>
        const string Jdoe = "jdoe@callania.local", Asmith = "asmith@callania.local";   // slapd's seeded users

        /// <summary>
        /// Fixture for the user tests: application Claims with operation Read, role Clerk granting
        /// Read, and role Auditor granting nothing; built through Provider, so it also resets the
        /// store file.
        /// </summary>
        static APIManagementprovider UserStore()
        {
            var p = Provider<APIManagementprovider>();
            p.CreateApplication("Claims", "", "", null);
            p.CreateOperation("Claims", "Read", "", 1);
            p.CreateRole("Claims", "Clerk", "", null, null, new List<string> { "Read" });
            p.CreateRole("Claims", "Auditor", "", null, null, null);
            return p;
        }

        [Fact] // users through Membership.GetUser (the membership provider over slapd) and their SIDs
        public void ApiProvider_AssignsDirectoryUsersToRolesBySid()
        {
            var p = UserStore();
            // Roles come back as Clerk then Auditor, and with true Clerk's operations are filled
            // in.
            Assert.True(p.SetUserApplicationRoles(Jdoe, "Claims", new List<string> { "Clerk", "Auditor" }));
            var roles = p.ListUserApplicationRoles(Jdoe, "Claims", true);
            Assert.Equal(new[] { "Clerk", "Auditor" }, roles.Select(r => r.Name));
            Assert.Equal(new[] { "Read" }, roles[0].OperationNames);

            // Unlike SetUserApplicationRoles, this skips an unknown user rather than refusing; the
            // list replaces the old members, so Jdoe leaves Clerk and only Asmith is listed.
            Assert.True(p.SetApplicationRoleUsers("Clerk", "Claims", new List<string> { Asmith, "nobody@callania.local" }));
            Assert.Equal(new[] { Asmith }, p.ListApplicationRoleUsers("Clerk", "Claims").Select(u => u.UserName));
            Assert.Equal(new[] { "Auditor" }, p.ListUserApplicationRoles(Jdoe, "Claims", false).Select(r => r.Name));
            // The file stores each member as a SID string in a Member element, not as the user
            // name; Auditor keeps only Jdoe's.
            Assert.Equal("S-1-5-21-3623811015-3361044348-30300820-1101",
                XDocument.Load(StorePath).Descendants("AzRole").Single(r => (string)r.Attribute("Name") == "Auditor").Element("Member").Value);
        }

        [Fact]
        public void UserCalls_RefuseUnknownUsersRolesAndCommas()
        {
            var p = UserStore();
            p.SetUserApplicationRoles(Jdoe, "Claims", new List<string> { "Clerk" });
            Assert.Contains("does not exist in the membership", Assert.Throws<ProviderException>(() => p.SetUserApplicationRoles("nobody@callania.local", "Claims", new List<string>())).Message);
            Assert.Contains("does not exist in the membership", Assert.Throws<ProviderException>(() => p.ListUserApplicationRoles("nobody@callania.local", "Claims", false)).Message);
            // One unknown role fails the whole call, and the assignment made above stays as Clerk
            // only, without Auditor.
            Assert.Contains("Role Boss does not exist", Assert.Throws<ProviderException>(() => p.SetUserApplicationRoles(Jdoe, "Claims", new List<string> { "Auditor", "Boss" })).Message);
            Assert.Equal(new[] { "Clerk" }, p.ListUserApplicationRoles(Jdoe, "Claims", false).Select(r => r.Name));   // untouched
            // Commas are refused in a user name here and, on the next line, in the role name given
            // to ListApplicationRoleUsers.
            Assert.Contains("commas", Assert.Throws<ProviderException>(() => p.SetUserApplicationRoles("a,b", "Claims", new List<string>())).Message);
            Assert.Contains("commas", Assert.Throws<ProviderException>(() => p.ListApplicationRoleUsers("a,b", "Claims")).Message);
            Assert.Contains("not defined", Assert.Throws<ProviderException>(() => p.SetApplicationRoleUsers("Clerk", "Nope", new List<string>())).Message);
            // An unknown role on the listing side fails with a general could-not-list message
            // rather than a does-not-exist one.
            Assert.Contains("Unable to get Users in Role", Assert.Throws<ProviderException>(() => p.ListApplicationRoleUsers("Boss", "Claims")).Message);
            // An empty list takes the user out of every role.
            Assert.True(p.SetUserApplicationRoles(Jdoe, "Claims", new List<string>()));
            Assert.Empty(p.ListUserApplicationRoles(Jdoe, "Claims", false));
        }

        /// <summary>
        /// Reads the Member values of one AzRole of application PCS straight from the file, in
        /// document order.
        /// </summary>
        static string[] Members(string role)
        {
            return App("PCS").Elements("AzRole").Single(r => (string)r.Attribute("Name") == role).Elements("Member").Select(m => m.Value).ToArray();
        }

        [Fact] // the seeded SQL store (PCS, users jdoe and asmith) and an AzMan store holding PCS
        public void ExtranetProvider_WritesOperationsAndRoleMembersToTheAzManStore()
        {
            // The store is reset, and PCS with role Reader is created through the API provider
            // before the extranet provider opens the same store.
            var api = Provider<APIManagementprovider>();
            api.CreateApplication("PCS", "", "", null);
            api.CreateRole("PCS", "Reader", "", null, null, null);
            var p = new ExtranetAuthorizationManagementProvider();
            p.Initialize("extranet", new NameValueCollection { { "connectionStringName", "AzManStore" } });
            // The finally removes ExportComplaint even when an assertion fails; as the next test
            // shows, this provider checks names against data that the file copy does not reset.
            try
            {
                Assert.True(p.CreateOperation("PCS", "ExportComplaint", "Export", 40));
                // The operation the extranet provider created is read back by the API provider
                // from the shared file, identifier 40 included.
                Assert.Equal(40, api.GetOperation("PCS", "ExportComplaint").Identifier);
                Assert.True(p.OperationNameExists("PCS", "ExportComplaint"));
            }
            finally { p.DeleteOperation("PCS", "ExportComplaint"); }

            Assert.True(p.SetApplicationRoleUsers("Reader", "PCS", new List<string> { "jdoe", "asmith" }));
            // Members are written in the order of the user list, as the values the extranet
            // provider stores for each user rather than the user names.
            Assert.Equal(new[] { "11111111-1111-1111-1111-111111111111", "22222222-2222-2222-2222-222222222222" }, Members("Reader"));
            // A second call replaces the members rather than adding to them, so only the second
            // user's value remains.
            Assert.True(p.SetApplicationRoleUsers("Reader", "PCS", new List<string> { "asmith" }));
            Assert.Equal(new[] { "22222222-2222-2222-2222-222222222222" }, Members("Reader"));
        }

        [Fact]
        public void ExtranetProvider_RefusesDuplicatesAndUnknownNames()
        {
            var api = Provider<APIManagementprovider>();
            api.CreateApplication("PCS", "", "", null);
            var p = new ExtranetAuthorizationManagementProvider();
            p.Initialize("extranet", new NameValueCollection { { "connectionStringName", "AzManStore" } });
            // Both name and identifier are checked: ViewComplaint and identifier 1 clash although
            // the file's PCS holds no operations, and nothing reaches the file.
            Assert.Contains("already defined", Assert.Throws<ProviderException>(() => p.CreateOperation("PCS", "ViewComplaint", "", 41)).Message);
            Assert.Contains("already defined", Assert.Throws<ProviderException>(() => p.CreateOperation("PCS", "NewOne", "", 1)).Message);
            Assert.Empty(api.ListApplicationOperations("PCS"));
            // An empty role name, an unknown application and an empty user list each fail with
            // their own message.
            Assert.Contains("may not be NULL", Assert.Throws<ProviderException>(() => p.SetApplicationRoleUsers("", "PCS", new List<string>())).Message);
            Assert.Contains("not defined in the authorization store", Assert.Throws<ProviderException>(() => p.SetApplicationRoleUsers("Reader", "Nope", new List<string>())).Message);
            Assert.Contains("Unable to add users", Assert.Throws<ProviderException>(() => p.SetApplicationRoleUsers("Reader", "PCS", new List<string>())).Message);
        }

        [Fact] // needs the AuthApi stand-in on 127.0.0.1:8888 (run.sh starts it)
        public void GetAuthToken_ReturnsTheServiceToken()
        {
            var p = Provider<APIManagementprovider>();
            // The test expects the token to be two runs of base64 characters joined by a single
            // dot.
            var token = p.GetAuthToken(new Reservation { Id = 4, Name = "api-user", StartLocation = "secret" });
            Assert.Matches("^[A-Za-z0-9+/=]+\\.[A-Za-z0-9+/=]+$", token);
            // The service refuses a reservation without a name: its error body is no token.
            Assert.Throws<System.Net.Http.HttpRequestException>(() => p.GetAuthToken(new Reservation { Id = 4, Name = "", StartLocation = "secret" }));
        }
    }
}
