/*
 * Tests of the delegation-group provider and the directory-backed membership lookups against a
 * seeded LDAP directory. Provider() starts each test by deleting the groups that test will create,
 * so a run that failed midway cannot leave a group behind that breaks the next one. Each test also
 * deletes what it creates, which leaves only the seeded groups between tests. The membership tests
 * go through the configured default Membership provider. The last test installs a request through
 * SecurityProviderTests.Request and must clear HttpContext.Current afterwards, because that
 * property is process-wide.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using CALLANIA.Enterprise.Security;
using Xunit;

namespace Security.Tests
{
    // ExtranetDelegationManagementProvider and ExtranetMembershipProvider over the ADAM stand-in
    // (slapd on 127.0.0.1:3389, seeded from stubs/ldap/seed.ldif; connection strings ADAMUsers/ADAMGroups in app.config).
    public class DirectoryTests
    {
        /// <summary>
        /// Directory user names of seeded accounts, used as member names in group calls.
        /// </summary>
        const string Jdoe = "jdoe@callania.local", Asmith = "asmith@callania.local", Dproxy = "dproxy@callania.local";
        /// <summary>
        /// The seeded security identifier of the Dproxy account. It is used both to look the user
        /// up by key and to check the key read back from a request.
        /// </summary>
        const string DproxySid = "S-1-5-21-3623811015-3361044348-30300820-1103";

        /// <summary>
        /// A valid base configuration. Each call builds a new collection, so the bad-settings test
        /// can change one key per case without the change reaching later cases. Timeouts of "1"
        /// pass the positive-integer check.
        /// </summary>
        static NameValueCollection Settings()
        {
            return new NameValueCollection
            {
                { "connectionStringName", "ADAMGroups" }, { "connectionUsername", "cn=admin,dc=callania,dc=local" },
                { "connectionPassword", "secret" }, { "connectionProtection", "None" },
                { "clientSearchTimeout", "1" }, { "serverSearchTimeout", "1" }
            };
        }

        // A provider on the seeded directory, with the named test groups gone.
        static ExtranetDelegationManagementProvider Provider(params string[] groups)
        {
            var p = new ExtranetDelegationManagementProvider();
            p.Initialize("delegation", Settings());
            // This is called for groups that usually do not exist, so deleting a missing group
            // must not throw for setup to work.
            foreach (var g in groups) p.DeleteDelegationGroup(g);
            return p;
        }

        /// <summary>
        /// Joins the Message of each exception down the InnerException chain, separated by " | ".
        /// For example, an outer exception wrapping "Unable to find user x" yields "outer | Unable
        /// to find user x | ", so an assertion can find text that a wrapper hides.
        /// </summary>
        static string Messages(Exception ex)
        {
            var s = "";
            for (; ex != null; ex = ex.InnerException) s += ex.Message + " | ";
            return s;
        }

        [Fact]
        public void DelegationProvider_CreatesFindsAndDeletesGroupsInTheDirectory()
        {
            var p = Provider("Test Delegates");
            Assert.False(p.DelegationGroupExists("Test Delegates"));
            // Creation takes a description, a list of application names and a list of member user
            // names, and returns true when written.
            Assert.True(p.CreateDelegationGroup("Test Delegates", "Claims staff", new List<string> { "PCS", "Claims" },
                                                new List<string> { Jdoe, Asmith }));
            Assert.True(p.DelegationGroupExists("Test Delegates"));

            var g = p.GetDelegationGroup("Test Delegates");
            Assert.Equal("Test Delegates", g.Name);
            Assert.Equal("Claims staff", g.Description);
            // Both lists are sorted before comparing because the directory does not return
            // multi-valued attributes in a set order.
            Assert.Equal(new[] { "Claims", "PCS" }, g.ApplicationNameList.OrderBy(a => a));
            Assert.Equal(new[] { Asmith, Jdoe }, g.MemberNameList.OrderBy(m => m));

            // FindDelegationGroups treats '*' as a wildcard, so "*Delegates" also matches the
            // seeded group.
            Assert.Equal(new[] { "Seeded Delegates", "Test Delegates" }, p.FindDelegationGroups("*Delegates").Select(d => d.Name).OrderBy(n => n));
            // GetMemberDelegationGroups returns the names of the groups that list the user as a
            // member.
            Assert.Equal(new[] { "Seeded Delegates", "Test Delegates" }, p.GetMemberDelegationGroups(Jdoe).OrderBy(n => n));

            Assert.True(p.DeleteDelegationGroup("Test Delegates"));
            Assert.False(p.DelegationGroupExists("Test Delegates"));
            // After deletion, GetDelegationGroup returns null instead of throwing.
            Assert.Null(p.GetDelegationGroup("Test Delegates"));
            Assert.Equal(new[] { "Seeded Delegates" }, p.GetMemberDelegationGroups(Jdoe));
        }

        [Fact]
        public void DelegationProvider_UpdateReplacesAndMembersAreAddedAndRemoved()
        {
            var p = Provider("Update Delegates");
            p.CreateDelegationGroup("Update Delegates", "old", new List<string> { "PCS", "Claims" }, new List<string> { Jdoe, Asmith });

            // Update replaces the description, the applications and the members as a whole. Jdoe
            // is not in the new member list, so only the seeded group is left for him.
            Assert.True(p.UpdateDelegationGroup("Update Delegates", "new", new List<string> { "Audit" }, new List<string> { Asmith }));
            var g = p.GetDelegationGroup("Update Delegates");
            Assert.Equal("new", g.Description);
            Assert.Equal(new[] { "Audit" }, g.ApplicationNameList);
            Assert.Equal(new[] { Asmith }, g.MemberNameList);
            Assert.Equal(new[] { "Seeded Delegates" }, p.GetMemberDelegationGroups(Jdoe));

            // A blank description removes it.
            p.UpdateDelegationGroup("Update Delegates", "", new List<string> { "Audit" }, new List<string> { Asmith });
            Assert.Null(p.GetDelegationGroup("Update Delegates").Description);

            // Single-member add and remove return true. The change shows both in the group's
            // members and in the user's group list.
            Assert.True(p.AddDelegationGroupMember("Update Delegates", Dproxy));
            Assert.Equal(new[] { Asmith, Dproxy }, p.GetDelegationGroup("Update Delegates").MemberNameList.OrderBy(m => m));
            Assert.Equal(new[] { "Update Delegates" }, p.GetMemberDelegationGroups(Dproxy));

            Assert.True(p.RemoveDelegationGroupMember("Update Delegates", Asmith));
            Assert.Equal(new[] { Dproxy }, p.GetDelegationGroup("Update Delegates").MemberNameList);
            // Asmith is in no seeded group, so removing him from this group leaves him in none.
            Assert.Empty(p.GetMemberDelegationGroups(Asmith));
            p.DeleteDelegationGroup("Update Delegates");
        }

        [Fact]
        public void DelegationProvider_RefusesDuplicatesUnknownGroupsAndUnknownUsers()
        {
            var p = Provider("Dup Delegates", "Ghost Delegates");
            p.CreateDelegationGroup("Dup Delegates", "d", new List<string> { "PCS" }, new List<string> { Jdoe });
            // The duplicate check comes before the lists are used, so null lists still give the
            // exact "already defined" message.
            var ex = Assert.Throws<ProviderException>(() => p.CreateDelegationGroup("Dup Delegates", "d", null, null));
            Assert.Equal("Delegation Group Dup Delegates is already defined", ex.Message);

            // An unknown member stops the creation before anything is written.
            ex = Assert.Throws<ProviderException>(() => p.CreateDelegationGroup("Ghost Delegates", "g", null, new List<string> { "nobody@callania.local" }));
            // Here the lookup failure arrives wrapped, so Messages searches the whole chain. The
            // group-exists check then shows nothing was left half-written.
            Assert.Contains("Unable to find user nobody@callania.local", Messages(ex));
            Assert.False(p.DelegationGroupExists("Ghost Delegates"));
            // Adding an unknown member throws the lookup message directly, with no wrapper.
            ex = Assert.Throws<ProviderException>(() => p.AddDelegationGroupMember("Dup Delegates", "nobody@callania.local"));
            Assert.Equal("Unable to find user nobody@callania.local", ex.Message);
            ex = Assert.Throws<ProviderException>(() => p.GetMemberDelegationGroups("nobody@callania.local"));
            Assert.Equal("Unable to find user nobody@callania.local", ex.Message);
            // An empty user name is refused as well.
            Assert.Throws<ProviderException>(() => p.GetMemberDelegationGroups(""));

            // Update, add and remove on a missing group all throw the same message, which ends
            // with a period.
            foreach (Func<bool> call in new Func<bool>[] {
                () => p.UpdateDelegationGroup("Ghost Delegates", "g", new List<string>(), new List<string>()),
                () => p.AddDelegationGroupMember("Ghost Delegates", Jdoe),
                () => p.RemoveDelegationGroupMember("Ghost Delegates", Jdoe) })
                Assert.Equal("Delegation Group Ghost Delegates does not exist.", Assert.Throws<ProviderException>(() => call()).Message);

            // A '*' in a name is a character to match, not a pattern, outside FindDelegationGroups.
            Assert.False(p.DelegationGroupExists("*"));
            // A pattern with no match gives an empty result, not null.
            Assert.Empty(p.FindDelegationGroups("Nothing*"));
            p.DeleteDelegationGroup("Dup Delegates");
        }

        [Fact]
        public void DelegationProvider_InitializeRefusesBadSettings()
        {
            // Each case gives a setting key, the value to put there (null removes the key) and the
            // exact ProviderException message expected. Taking out only the password while the
            // user name stays gives the message about both being required. An unknown key such as
            // cacheTimeout is refused.
            var cases = new[]
            {
                Tuple.Create("connectionUsername", "", "ADMembership_Connection_username_must_not_be_empty"),
                Tuple.Create("connectionPassword", "", "ADMembership_Connection_password_must_not_be_empty"),
                Tuple.Create("connectionPassword", (string)null, "ADMembership_Username_and_password_reqd"),
                Tuple.Create("connectionProtection", "Ssl", "ADMembership_InvalidConnectionProtection"),
                Tuple.Create("clientSearchTimeout", "0", "Value_must_be_positive_integer"),
                Tuple.Create("serverSearchTimeout", "soon", "Value_must_be_positive_integer"),
                Tuple.Create("connectionStringName", "NoSuchConnection", "ExtranetDelegationManagementProvider connection string cannot be blank."),
                Tuple.Create("cacheTimeout", "5", "Provider_unrecognized_attribute"),
            };
            foreach (var c in cases)
            {
                var config = Settings();
                if (c.Item2 == null) config.Remove(c.Item1); else config[c.Item1] = c.Item2;
                // A new provider is used for each case, so no earlier Initialize can affect the
                // next one.
                var ex = Assert.Throws<ProviderException>(() => new ExtranetDelegationManagementProvider().Initialize("d", config));
                Assert.Equal(c.Item3, ex.Message);
            }

            // Without a name the provider takes its own; before Initialize every call is refused.
            var unnamed = new ExtranetDelegationManagementProvider();
            // An empty name makes the provider use its type name.
            unnamed.Initialize("", Settings());
            Assert.Equal("ExtranetDelegationManagementProvider", unnamed.Name);
            Assert.Equal("Delegation management provider is not initialized.",
                Assert.Throws<ProviderException>(() => new ExtranetDelegationManagementProvider().FindDelegationGroups("*")).Message);

            // The service account binds when the provider starts: a wrong password is refused there.
            var wrong = Settings();
            wrong["connectionPassword"] = "wrong";
            // ThrowsAny is used because only the failure is checked, not the exception type the
            // bind raises.
            Assert.ThrowsAny<Exception>(() => new ExtranetDelegationManagementProvider().Initialize("d", wrong));
        }

        [Fact]
        public void Membership_GetUserByNameAndBySid_ReadsTheDirectory()
        {
            // The default provider must return the ExtranetMembershipUser subtype. Values are
            // compared as arrays so that one message shows every mismatch. IsDomainUser is false
            // for jdoe but true for the proxy account, as the seed sets them.
            var user = Assert.IsType<ExtranetMembershipUser>(Membership.GetUser(Jdoe));
            Assert.Equal(new object[] { Jdoe, "john.doe@example.com", "cn=jdoe", false, "S-1-5-21-3623811015-3361044348-30300820-1101" },
                         new object[] { user.UserName, user.Email, user.RelativeDistinguishedName, user.IsDomainUser, user.ProviderUserKey.ToString() });

            // Passing a SecurityIdentifier as the key looks the user up by SID.
            var proxy = (ExtranetMembershipUser)Membership.GetUser(new SecurityIdentifier(DproxySid));
            Assert.Equal(new object[] { Dproxy, "dan.proxy@example.com", true }, new object[] { proxy.UserName, proxy.Email, proxy.IsDomainUser });

            // MembershipService returns the same directory user as Membership.GetUser.
            Assert.Equal(Asmith, new MembershipService().GetUser(Asmith).UserName);
        }

        [Fact]
        public void Membership_UnknownUsersGiveNull_AndKeysMustBeSids()
        {
            Assert.Null(Membership.GetUser("nobody@callania.local"));
            // An unknown SID gives null.
            Assert.Null(Membership.GetUser(new SecurityIdentifier("S-1-5-21-3623811015-3361044348-30300820-9999")));
            // A '*' in a name matches only itself.
            Assert.Null(Membership.GetUser("*@callania.local"));
            // A SID passed as a plain string is refused with ArgumentException, so the key must be
            // a SecurityIdentifier object.
            Assert.Throws<ArgumentException>(() => Membership.GetUser((object)DproxySid));
        }

        [Fact]
        public void FactoryMembership_GetUserByContextCookie_WithoutCookie_GivesTheSignedInDirectoryUser()
        {
            // Membership.GetUser() takes the request's signed-in user.
            SecurityProviderTests.Request(signedIn: Dproxy);
            // The try/finally clears HttpContext.Current even when an assert fails, so no other
            // test sees this request.
            try
            {
                // With no cookie, the user comes from the directory by the signed-in name. Both
                // the QUAVETEC name and the plain name are filled, and the QUAVETEC key is the
                // account's SID as a string.
                var user = FactoryMembership.GetUserByContextCookie(null);
                Assert.Equal(new object[] { Dproxy, Dproxy, DproxySid, true },
                             new object[] { user.UserName, user.UserNameQUAVETEC, user.ProviderUserKeyQUAVETEC, user.IsDomainUser });
            }
            finally
            {
                HttpContext.Current = null;
            }
        }
    }
}
