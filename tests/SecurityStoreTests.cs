/*
 * Tests drive the security library against the PostgreSQL store and check the results, either
 * through the library's own read calls or by querying the tables directly through Sql. Most facts
 * start from Store(), which clears the current HTTP context and builds a store on the
 * AspNetSQLProvider connection string. Tests that write data build their names with Unique, so
 * reruns and the seed rows never collide. The logging fact swaps ConfigurationManager's private
 * config system for one with editable app settings, through SetLogSetting, and puts the original
 * back in a finally block before it checks the logged rows.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Internal;
using System.Linq;
using System.Reflection;
using System.Web;
using CALLANIA.Enterprise.Security;
using CALLANIA.Enterprise.Security.Dal;
using Npgsql;
using Xunit;

namespace Security.Tests
{
    // SqlAuthorizationStoreClass, SqlApplication and ExtranetMembershipUser's statics over the
    // PostgreSQL store (db/security.sql + tests/data/security-seed.sql, connection AspNetSQLProvider).
    public class SecurityStoreTests
    {
        // Reads the store directly, to see what the library's calls left there.
        internal static object Sql(string sql, params object[] values)
        {
            // Each call opens its own connection on the same connection string the library reads,
            // and the using blocks close it before returning.
            using (var c = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["AspNetSQLProvider"].ConnectionString))
            using (var cmd = new NpgsqlCommand(sql, c))
            {
                c.Open();
                // Values bind by position as p0, p1 and so on, so the SQL must name them @p0, @p1.
                // For example, Sql("... where user_name = @p0", u1) binds u1 to p0.
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("p" + i, values[i]);
                // ExecuteScalar gives only the first column of the first row, so every caller's
                // query selects a single value, such as a count or one timestamp.
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, and only the first six are kept. For
        /// example, "App" plus "3f9a1c" gives "App3f9a1c", which is 9 characters.
        /// </summary>
        internal static string Unique(string prefix) { return prefix + Guid.NewGuid().ToString("N").Substring(0, 6); }

        /// <summary>
        /// ApplicationName scopes the store's Roles, Tasks and similar reads. The empty default
        /// builds a store with no application set, which the logging test uses.
        /// </summary>
        static SqlAuthorizationStoreClass Store(string app = "")
        {
            HttpContext.Current = null;
            return new SqlAuthorizationStoreClass("AspNetSQLProvider") { ApplicationName = app };
        }

        [Fact]
        public void Store_ReadsApplicationsRolesTasksOperationsAndUsers()
        {
            var s = Store("PCS");
            Assert.Equal("Provider Complaint System", s.Applications.Single(a => a.Name == "PCS").Description);
            var app = s.OpenApplication("PCS", null);
            Assert.Equal(new[] { "ViewComplaint", "EditComplaint", "CloseComplaint" }, app.Operations.Select(o => o.Name));
            Assert.Equal(s.Applications.Single(a => a.Name == "PCS").ApplicationID, app.ApplicationID);
            // The identifiers follow the seed order: ViewComplaint is 1, EditComplaint is 2 and
            // CloseComplaint is 3. The DoesOperationExists checks below rely on these numbers.
            Assert.Equal(new[] { 1, 2, 3 }, app.Operations.Select(o => o.OperationIdentifer));
            Assert.Contains(s.GetAllRoles(), r => r.ApplicationData == "Portal" && r.Name == "Member");
            Assert.Equal(new[] { "Admin", "Manager", "Reader" }, s.Roles.Select(r => r.Name));
            // These are only jdoe's PCS roles. The next line shows that the same user also holds
            // Member in Portal.
            Assert.Equal(new[] { "Manager", "Reader" }, s.GetAllRolesByUserAndApplication("PCS", "jdoe"));
            Assert.Equal(new[] { "PCS/Manager", "PCS/Reader", "Portal/Member" }, s.GetSelectedRolesByUser("jdoe").Select(r => r.ApplicationData + "/" + r.Name));
            Assert.Equal(new[] { "Manage", "Review" }, s.Tasks.Select(t => t.Name));
            // Only ViewComplaint and EditComplaint come back for jdoe, even though the Manage task
            // also holds CloseComplaint, as a later assertion shows.
            Assert.Equal(new[] { "ViewComplaint", "EditComplaint" }, s.GetValidOperationByUserNameAndApplicationName("jdoe", "PCS").Select(o => o.Name));
            Assert.Equal(3, s.Operations.Count);
            Assert.Equal(new[] { "EditComplaint" }, s.GetOperationsByAndApplicationNameAndRoleName("PCS", "Manager").Select(o => o.Name));
            Assert.Equal(new[] { "EditComplaint", "CloseComplaint" }, s.GetOperationsByAndApplicationNameAndTaskName("PCS", "Manage").Select(o => o.Name));
            Assert.Equal("View a complaint", s.GetOperationsByAndApplicationNameAndUsername("PCS", "asmith").Single().Description);
            Assert.Equal(new[] { "Review" }, s.GetTasksByAndApplicationNameAndRoleName("PCS", "Reader").Select(t => t.Name));
            Assert.Equal(new[] { "asmith", "jdoe" }, s.GetUsersForRole("PCS", "Reader"));
            Assert.Equal(new[] { "jdoe" }, s.GetUsersForApplication("Portal"));
            Assert.True(s.DoesOperationExists("PCS", "EditComplaint"));
            // With an empty name, identifier 3 (CloseComplaint) is enough to find an operation.
            Assert.True(s.DoesOperationExists("PCS", "", 3));
            // EditComplaint has identifier 2. Asking for it with identifier 3 fails, so a name and
            // an identifier given together must belong to the same operation.
            Assert.False(s.DoesOperationExists("PCS", "EditComplaint", 3));
            // Operation names are scoped per application, so EditComplaint is not found under
            // Portal.
            Assert.False(s.DoesOperationExists("Portal", "EditComplaint"));
            Assert.Equal("Pending", s.IsExternalUserOnBoarded("asmith"));
            // An unknown user gives an empty string rather than null.
            Assert.Equal("", s.IsExternalUserOnBoarded("nobody"));
            // The mail is matched regardless of letter case, since "John.Doe@…" still finds jdoe.
            // The number must match as well: the next line uses the right mail with another number
            // and gets "".
            Assert.Equal("jdoe", s.GetCALLANIAUserDetailByQUAVETECUser("John.Doe@callania.test", "12345678"));
            Assert.Equal("", s.GetCALLANIAUserDetailByQUAVETECUser("john.doe@callania.test", "99999999"));

            // A store it cannot reach (an Oracle-form connection string) fails instead of answering "none",
            // and leaves the other instance's connection alone.
            var unreachable = new SqlAuthorizationStoreClass();
            unreachable.Initialize("PROD", "PCS");
            // ThrowsAny also accepts exceptions derived from ArgumentException, whichever type the
            // connection attempt raises.
            Assert.ThrowsAny<ArgumentException>(() => unreachable.OpenApplication("PCS", null));
            Assert.ThrowsAny<ArgumentException>(() => unreachable.GetAllRolesByUserAndApplication("PCS", "jdoe"));
            Assert.ThrowsAny<ArgumentException>(() => unreachable.DoesOperationExists("PCS", "EditComplaint"));
            Assert.True(s.DoesOperationExists("PCS", "EditComplaint"));
        }

        [Fact] // the role provider test runs the other create/update/delete calls
        public void Store_RefusesDuplicatesAndRemovesOneTaskOperation()
        {
            // A fresh application name lets the test create and delete its own rows without
            // touching the seeded PCS data.
            string app = Unique("App");
            var s = Store(app);
            Assert.True(s.CreateApplication(app, "first"));
            // The database rejects the duplicate name, and the PostgresException reaches the
            // caller instead of becoming a false return.
            Assert.Throws<PostgresException>(() => s.CreateApplication(app, "duplicate"));
            s.CreateOperation(app, "Read", "read", 1);
            // A second operation named Read in the same application is refused even though its
            // identifier, 3, is different.
            Assert.Throws<PostgresException>(() => s.CreateOperation(app, "Read", "again", 3));
            s.CreateOperation(app, "Write", "write", 2);
            s.CreateTask(app, "T1", "task one");
            // Task operations are linked by task name and operation name only; no application name
            // is passed.
            s.CreateTaskOperation("T1", "Read");
            s.CreateTaskOperation("T1", "Write");
            s.RemoveTaskOperations("T1", "Read");
            Assert.Equal(new[] { "Write" }, s.GetOperationsByAndApplicationNameAndTaskName(app, "T1").Select(o => o.Name));
            Assert.Equal("first", s.GetAllApplications().Single(a => a.Name == app).Description);
            s.DeleteApplication(app);
            // Tasks, read for the store's application, is empty after the delete, so the
            // application's tasks are removed with it.
            Assert.Empty(s.Tasks);
        }

        [Fact]
        public void Store_AssignsUsersToRolesAndRecordsActivity()
        {
            var s = Store("PCS");
            string u1 = Unique("u"), u2 = Unique("u");
            // This requests 2 users times 3 roles, and the pair with NoSuchRole fails in the
            // database.
            Assert.Throws<PostgresException>(() => s.AddUsersToRoles("PCS", new[] { u1, u2 }, new[] { "Admin", "Manager", "NoSuchRole" }));
            // u2 already holds Admin and Manager, so the pairs run role by role across all users:
            // (Admin,u1), (Admin,u2), (Manager,u1), (Manager,u2), then (NoSuchRole,u1) throws. The
            // pairs written before the failure are not undone.
            Assert.Equal(new[] { "Admin", "Manager" }, s.GetAllRolesByUserAndApplication("PCS", u2)); // the pairs before the failure
            Assert.Throws<PostgresException>(() => s.AddUserToRole("PCS", u1, "Admin")); // an existing assignment
            // Manager is removed from both users in one call.
            s.RemoveUsersFromRoles("PCS", new[] { u1, u2 }, new[] { "Manager" });
            Assert.Equal(new[] { "Admin" }, s.GetAllRolesByUserAndApplication("PCS", u1));
            s.RemoveUserFromRole("PCS", u1, "Admin");
            s.RemoveUserFromRole("PCS", u2, "Admin");
            // GetSelectedRolesByUser spans every application, so this shows that u1 has no role
            // left anywhere.
            Assert.Empty(s.GetSelectedRolesByUser(u1));

            // The first call for a new user creates the user_activity row that the Sql query reads
            // next. The cast to DateTime needs that row to exist.
            Assert.True(s.UpdateUserLastActivity("PCS", u1));
            var first = (DateTime)Sql("select last_activity from user_activity where user_name = @p0", u1);
            s.UpdateUserLastActivity("PCS", u1);
            // The second call moves the stored time strictly forward, so the row is updated in
            // place.
            Assert.True((DateTime)Sql("select last_activity from user_activity where user_name = @p0", u1) > first);
        }

        // ConfigurationManager builds a new AppSettings collection on every read, so the test swaps in a
        // config system answering its own collection for "appSettings".
        class AppSettingsOverride : IInternalConfigSystem
        {
            /// <summary>
            /// This is the config system that was in place before the swap; every section other
            /// than appSettings is answered through it.
            /// </summary>
            internal IInternalConfigSystem Inner;
            /// <summary>
            /// The current app settings are copied once, when the override is built, so keys the
            /// test does not touch keep their configured values.
            /// </summary>
            internal NameValueCollection Settings = new NameValueCollection(ConfigurationManager.AppSettings);
            public object GetSection(string name) { return name == "appSettings" ? Settings : Inner.GetSection(name); }
            public void RefreshConfig(string name) { Inner.RefreshConfig(name); }
            public bool SupportsUserConfig { get { return Inner.SupportsUserConfig; } }
        }

        /// <summary>
        /// GetField returns null if the runtime has no such field, and SetLogSetting would then
        /// fail on its first use.
        /// </summary>
        static readonly FieldInfo ConfigSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);

        static void SetLogSetting(string value)
        {
            var current = ConfigSystem.GetValue(null) as AppSettingsOverride;
            // The override is installed only the first time; later calls find it in place and edit
            // the same Settings collection.
            if (current == null) ConfigSystem.SetValue(null, current = new AppSettingsOverride { Inner = (IInternalConfigSystem)ConfigSystem.GetValue(null) });
            // The key is spelled "LogMesssage" and must match the setting the library reads. A
            // null value removes the key instead of storing an empty string.
            if (value == null) current.Settings.Remove("LogMesssage"); else current.Settings.Set("LogMesssage", value);
        }

        /// <summary>
        /// The marker comes from Unique, so the count covers only rows written during this run of
        /// the test.
        /// </summary>
        static long Logged(string marker) { return (long)Sql("select count(*) from log_messages where log_text like @p0", marker + "%"); }

        [Fact]
        public void LogMesssage_FollowsTheSettingAndCutsLongMessages()
        {
            var s = Store();
            string m = Unique("log");
            try
            {
                // No override is in place yet, so the configured setting applies, and the
                // assertion below expects this message to be logged.
                s.LogMesssage(m + " on");
                SetLogSetting("false");
                s.LogMesssage(m + " off");
                SetLogSetting(null);
                s.LogMesssage(m + " missing");
                // The rows counted below show that only a lower-case "false" or a missing key stop
                // logging; "False" still logs.
                SetLogSetting("False");
                s.LogMesssage(m + " capital");
                // The OH variant stores its text uncut: 9 characters of marker, plus " oh" and 600
                // x's, gives 612 characters.
                s.OHConnectLogMesssage(m + " oh" + new string('x', 600));
                SetLogSetting("true");
                // The marker (9) plus " long" (5) plus 600 y's is 614 characters, which
                // LogMesssage cuts to 499, as checked below.
                Assert.True(s.LogMesssage(m + " long" + new string('y', 600)));
            }
            finally { ConfigSystem.SetValue(null, ((AppSettingsOverride)ConfigSystem.GetValue(null)).Inner); }
            Assert.Equal(1, Logged(m + " on"));
            Assert.Equal(0, Logged(m + " off"));
            Assert.Equal(0, Logged(m + " missing"));
            Assert.Equal(1, Logged(m + " capital"));
            // m is always 9 characters ("log" plus six hex digits), so the expected length is 612.
            Assert.Equal(m.Length + 603, (int)Sql("select length(log_text) from log_messages where log_text like @p0", m + " oh%"));
            Assert.Equal(499, (int)Sql("select length(log_text) from log_messages where log_text like @p0", m + " long%"));
        }

        [Fact]
        public void SqlApplication_GivesRolesAndRoleOperationTasks()
        {
            HttpContext.Current = null;
            var app = new SqlApplication();
            Assert.Equal(new[] { "Admin", "Manager", "Reader" }, app.GetAllSqlRoles("PCS").Select(r => r.Name));
            var rows = app.GetRoleOperationTasksForApplication("PCS");
            // The result always starts with an empty triple, followed by (role, operation, task)
            // rows for the application.
            Assert.Equal(new[] { Tuple.Create("", "", ""), Tuple.Create("Manager", "EditComplaint", "Manage"), Tuple.Create("Reader", "ViewComplaint", "Review") }, rows);
            // An unknown application still returns that single empty row, not an empty list.
            Assert.Single(app.GetRoleOperationTasksForApplication("NoSuchApp"));
        }

        [Fact]
        public void MembershipUser_LooksUpCallaniaUsers()
        {
            var byMail = ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECUser("john.doe@callania.test", "12345678");
            Assert.Equal("jdoe|11111111-1111-1111-1111-111111111111|True|John|Doe|1|True", string.Join("|", byMail.UserNameQUAVETEC,
                byMail.ProviderUserKeyQUAVETEC, byMail.IsDomainUserQUAVETEC, byMail.FirstName, byMail.LastName, byMail.MatchingType, byMail.IsActive));
            // A null number looks the user up by name alone.
            var byName = ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECUser("asmith", null);
            Assert.Equal("ann.smith@partner.test", byName.Email);
            Assert.False(byName.IsDomainUserQUAVETEC);
            // A name paired with another user's number gives an object whose fields are empty, not
            // a null result.
            Assert.Null(ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECUser("asmith", "12345678").UserNameQUAVETEC);

            // The lower-case partner.test mails match "PARTNER", so the mail search ignores letter
            // case; results come in user-name order.
            Assert.Equal(new[] { "asmith", "bnew" }, ExtranetMembershipUser.GetCALLANIAUserDetailByEmailAddressLikeSearch("PARTNER").Select(u => u.UserNameQUAVETEC));
            var like = ExtranetMembershipUser.GetCALLANIAUserDetailByUsernameLikeSearch("smi").Single();
            Assert.Equal("Ann Smith|asmith.q|72345678", like.RelativeDistinguishedNameQUAVETEC + "|" + like.QUAVETECUserName + "|" + like.QUAVETECNumber);
            // "1234" matches part of jdoe's number 12345678. The empty first argument does not
            // limit the search.
            Assert.Equal("jdoe", ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECParametersLikeSearch("", "1234").Single().UserNameQUAVETEC);
            Assert.Equal("asmith", ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECParametersLikeSearch("asmith.q").Single().UserNameQUAVETEC);
            // With no search values at all, the search returns nothing rather than every user.
            Assert.Empty(ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECParametersLikeSearch());

            var q = ExtranetMembershipUser.GetQUAVETECUserDetailBySearchParameters(quavetecNumber: "12345678");
            Assert.Equal("jdoe|SF001|Auto Matched|2024-01-02", q.UserName + "|" + q.SF_User_ID + "|" + q.Matching_Type_Status + "|" + q.LastLoginDate.ToString("yyyy-MM-dd"));
            var m = ExtranetMembershipUser.GetCALLANIAUserDetailByMatchParameters(quavetecNumber: "72345678");
            Assert.Equal("asmith|2|22222222-2222-2222-2222-222222222222", m.UserName + "|" + m.Matching_Type_ID + "|" + m.ProviderUserKey);
            var byId = ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECUser("bnew");
            Assert.Equal("bnew|33333333-3333-3333-3333-333333333333", byId.UserName + "|" + byId.ProviderUserKey);
            // Requests at the same time each keep their own connection.
            System.Threading.Tasks.Parallel.For(0, 200, i => Assert.Equal(i % 2 == 0 ? "jdoe" : "asmith",
                ExtranetMembershipUser.GetCALLANIAUserDetailByQUAVETECUser(i % 2 == 0 ? "jdoe" : "asmith", null).UserNameQUAVETEC));
            // The number is read from the "userid" claim and the mail from "claims/emailaddress".
            var john = new ExtranetMemberShipQUAVETECUser(new QUAVETECConnectUser { Claims = new[] {
                new QUAVETECClaim { Type = "userid", Value = "12345678" }, new QUAVETECClaim { Type = "claims/emailaddress", Value = "john.doe@callania.test" } } });
            var ann = new ExtranetMemberShipQUAVETECUser(new QUAVETECConnectUser { Claims = new[] {
                new QUAVETECClaim { Type = "userid", Value = "72345678" }, new QUAVETECClaim { Type = "claims/emailaddress", Value = "ann.smith@partner.test" } } });
            Assert.Equal("jdoe", john.GetUser()); // each instance keeps its own claims
            Assert.Equal("asmith", ann.GetUser());
        }

        [Fact]
        public void MembershipUser_EmailPinHoldsOnlyTheLastOne()
        {
            string mail = Unique("pin") + "@x.test";
            // Two PINs are generated for the same mail and number, and only the second is kept.
            string first = ExtranetMembershipUser.GenerateEmailVerificationPINByQUAVETECUser(mail, "71111111");
            string pin = ExtranetMembershipUser.GenerateEmailVerificationPINByQUAVETECUser(mail, "71111111");
            Assert.Matches("^[0-9]{6}$", pin);
            Assert.True(ExtranetMembershipUser.IsValidEmailVerificationPIN(mail, "71111111", pin));
            // The first PIN still passes only when it happens to equal the second, so only the
            // latest PIN is valid.
            Assert.Equal(first == pin, ExtranetMembershipUser.IsValidEmailVerificationPIN(mail, "71111111", first));
            // The chosen PIN always differs from the valid one, even when that one is "000000".
            Assert.False(ExtranetMembershipUser.IsValidEmailVerificationPIN(mail, "71111111", pin == "000000" ? "000001" : "000000"));
            // A PIN is bound to the number as well as the mail.
            Assert.False(ExtranetMembershipUser.IsValidEmailVerificationPIN(mail, "72222222", pin));
        }

        [Fact]
        public void MembershipUser_CreatesMatchesMergesAndDeactivatesUsers()
        {
            // The number is "7" plus six zero-padded digits. For example, Next returning 4521
            // gives "7004521".
            string id = Unique("ext"), mail = id + "@ext.test", other = Unique("ext"), number = "7" + new Random().Next(1000000).ToString("000000");
            Assert.Equal(0, ExtranetMembershipUser.CreateExternalUser("P1", id, "", "", "Eve", "Ext", mail, "7"));
            // Creating the same user again returns 1 instead of adding a second row.
            Assert.Equal(1, ExtranetMembershipUser.CreateExternalUser("P1", id, "", "", "Eve", "Ext", mail, "7"));
            Assert.Equal(0, ExtranetMembershipUser.CreateExternalUser("P3", other, number, "old.q", "Old", "Q", other + "@ext.test", "admin"));

            // Matching by mail with type 1 reads back as "Auto Matched". Type 2, set by user name
            // below, reads back as "Manually Matched".
            Assert.True(ExtranetMembershipUser.UpdateMatchingUser(mail, "7000001", 1, "eve.q"));
            Assert.Equal("7000001|eve.q|Auto Matched", Row(ExtranetMembershipUser.GetQUAVETECUserDetailBySearchParameters(id)));
            Assert.Equal(0, ExtranetMembershipUser.UpdateMatchingUserByCALLANIAUsername(id, mail, "7000002", "eve.q2", 2));
            // An unknown user name returns 1, and the next check shows the matched values are
            // unchanged.
            Assert.Equal(1, ExtranetMembershipUser.UpdateMatchingUserByCALLANIAUsername("nobody", mail, "7000002", "eve.q2", 2));
            Assert.Equal("7000002|eve.q2|Manually Matched", Row(ExtranetMembershipUser.GetQUAVETECUserDetailBySearchParameters(id)));
            Assert.Equal(0, ExtranetMembershipUser.UpdateUserEmail(id, "new." + mail));
            // Result codes: 0 means changed, 2 means the mail already belongs to another user
            // (asmith), and 1 means no such user.
            Assert.Equal(2, ExtranetMembershipUser.UpdateUserEmail(id, "ann.smith@partner.test"));
            Assert.Equal(1, ExtranetMembershipUser.UpdateUserEmail("nobody", "a@b"));
            mail = "new." + mail;

            Assert.Equal(0, ExtranetMembershipUser.MergeAccount(id, mail, number, "old.q", other + "@ext.test"));
            // A mail that does not match the user's gives 1 and merges nothing.
            Assert.Equal(1, ExtranetMembershipUser.MergeAccount(id, "wrong@mail", number, "old.q", ""));
            var merged = ExtranetMembershipUser.GetQUAVETECUserDetailBySearchParameters(id);
            // After the merge, the user carries the other account's number and QUAVETEC user name
            // with status "Merged". The other account is deactivated.
            Assert.Equal(number + "|old.q|Merged", Row(merged));
            Assert.True(merged.Merge_From_ID > 0);
            Assert.False(ExtranetMembershipUser.GetQUAVETECUserDetailBySearchParameters(other).IsActive);

            Assert.True(ExtranetMembershipUser.UpdateIsActive(id, mail, false));
            // Looking the user up by mail alone finds the deactivated user, so inactive rows are
            // still returned.
            Assert.False(ExtranetMembershipUser.GetCALLANIAUserDetailByMatchParameters(mail).IsActive);
            ExtranetMembershipUser.UpdateIsActive(id, mail, true);
            Assert.True(ExtranetMembershipUser.GetCALLANIAUserDetailByMatchParameters(mail).IsActive);
        }

        /// <summary>
        /// This joins number, QUAVETEC user name and matching status so that one assertion can
        /// compare all three.
        /// </summary>
        static string Row(ExtranetMemberShipQUAVETECUser u) { return u.QUAVETEC_Number + "|" + u.QUAVETEC_Username + "|" + u.Matching_Type_Status; }

        [Fact]
        public void MembershipUser_ManualMatchRequestLifecycle()
        {
            string user = Unique("mm");
            Assert.Equal(0, ExtranetMembershipUser.CreateManualMatchRequest("Eve Q", "eve@q.test", "7123", "eve.q", user + "@c.test", user, "5551234", "tester"));
            // A second request for the same user returns 1 while the first one is still open.
            Assert.Equal(1, ExtranetMembershipUser.CreateManualMatchRequest("Eve Q", "eve@q.test", "7123", "eve.q", user + "@c.test", user, "5551234", "tester"));
            var r = ExtranetMembershipUser.GetManualMatchRequestByCALLANIAUsername(user);
            Assert.Equal("Eve Q|7123|5551234|" + user + "|False", r.QUAVETEC_FullName + "|" + r.QUAVETEC_Number + "|" + r.QUAVETEC_Phonenumber + "|" + r.UserName + "|" + r.QUAVETEC_IsMatched);
            // The creation time is compared with local time, so the store's timestamps must be
            // local as well.
            Assert.True(r.QUAVETEC_CreatedDate > DateTime.Now.AddMinutes(-5));

            Assert.True(ExtranetMembershipUser.CancelManualMatchRequest(user, user + "@c.test"));
            // After cancelling, the lookup gives an object with empty fields, and a new request
            // can then be created.
            Assert.Null(ExtranetMembershipUser.GetManualMatchRequestByCALLANIAUsername(user).UserName);
            Assert.Equal(0, ExtranetMembershipUser.CreateManualMatchRequest("Eve Q", "eve@q.test", "7123", "eve.q", user + "@c.test", user, "5551234", "tester"));
            // The update changes the number, the mail and the matched flag, and it stamps the
            // updated date that is checked below.
            Assert.True(ExtranetMembershipUser.UpdateManualMatchRequest(user, user + "@c.test", "7124", "eve.q", "eve2@q.test", true));
            r = ExtranetMembershipUser.GetManualMatchRequestByCALLANIAUsername(user);
            Assert.Equal("7124|eve2@q.test|True", r.QUAVETEC_Number + "|" + r.QUAVETEC_Email + "|" + r.QUAVETEC_IsMatched);
            Assert.NotEqual(default(DateTime), r.QUAVETEC_UpdatedDate);
        }
    }
}
