/*
 * End-to-end tests of the service: each test gets its own CGP stub and starts the service on a new
 * OU, then adds or changes AD entries over LDAP. It then polls state.json or the service's log
 * until the expected result shows. Entry names get the run's id, so a user named "live" becomes
 * CN=live plus RunId, with the same sAMAccountName and the address live plus RunId at
 * example.test. Account status comes from employeeType and group status from description, as
 * Service.Configure sets them.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ADSync_CGP.Tests
{
    /// <summary>
    /// The service's jobs end to end: AD changed over LDAP, the result read from the CGP stand-in
    /// </summary>
    public class SyncTests
    {
        private string ou;
        /// <summary>
        /// Each test gets its own stub because xUnit builds a new instance per test, and each test
        /// disposes it with using.
        /// </summary>
        private Cgp cgp = new Cgp();

        private string Entry(string objectClass, string name, string[] attributes)
        {
            // Every entry gets sAMAccountName name + RunId, which Address turns into the expected
            // account or group name.
            return Stubs.Entry(Dn(name), objectClass, new[] { "sAMAccountName: " + name + Stubs.RunId }.Concat(attributes).ToArray());
        }

        private string User(string name, params string[] attributes)
        {
            return Entry("user", name, attributes);
        }

        private string Group(string name, params string[] attributes)
        {
            return Entry("group", name, attributes);
        }

        private string Dn(string name)
        {
            return "CN=" + name + Stubs.RunId + "," + ou;
        }

        private string Address(string name)
        {
            return name + Stubs.RunId + "@example.test";
        }

        private Service Start(string name, params string[] settings)
        {
            // This sets ou, which Dn and Address read, so it must run before any entry is built.
            ou = Stubs.NewOU(name);
            return Service.Start(cgp, ou, settings);
        }

        private void WaitForSetting(string account, string key, string value)
        {
            // It checks that the account exists before indexing its settings; a null value waits
            // until the setting is gone.
            Stubs.WaitFor(() => cgp.Account(account) != null && (string)cgp.Account(account)["settings"][key] == value, account + " " + key + "=" + value);
        }

        [Fact]
        public void SyncAllOnStartSendsEveryUserOfEachBaseDN()
        {
            // Two base DNs joined by | must both be synced on start: the 120 BigOU users plus the
            // one user of second make the 121 accounts, and the OU entries don't become accounts.
            string second = Stubs.NewOU("second", 1);
            using (cgp)
            using (Service.Start(cgp, Stubs.BigOU + "|" + second, "ADCGSyncAllOnStart=true"))
            {
                Stubs.WaitFor(() => ((JObject)cgp.State["accounts"]).Count == 121, "121 accounts");
                Assert.NotNull(cgp.Account("big" + Stubs.RunId + "120@example.test"));
                Assert.NotNull(cgp.Account("second" + Stubs.RunId + "1@example.test"));
            }
        }

        [Fact]
        public void ALiveChangeUpdatesTheAccountAndAnUnmappedOneSendsNothing()
        {
            using (cgp)
            using (Service service = Start("live"))
            {
                Stubs.Ldap(User("live", "employeeType: enabled", "displayName: Before"));
                WaitForSetting(Address("live"), "RealName", "Before");
                Stubs.Ldap(Stubs.Modify(Dn("live"), "replace", "displayName", "After"));
                WaitForSetting(Address("live"), "RealName", "After");

                // description is not among the mapped settings, so the cached settings stay equal
                // and nothing is sent.
                Stubs.Ldap(Stubs.Modify(Dn("live"), "replace", "description", "not mapped"));
                Stubs.WaitFor(() => service.Log.Contains("Cache settings are equal, skip"), "the skip");
            }
        }

        [Fact]
        public void StatusDisablesEnablesAndDeletesAccountsAndSkipsOthers()
        {
            using (cgp)
            using (Service service = Start("status"))
            {
                Stubs.Ldap(User("status", "employeeType: disabled"));
                // disabled sets AccessModes None, enabled again removes it, and deleted renames
                // the account with a deleted_ prefix and closes it.
                WaitForSetting(Address("status"), "AccessModes", "None");
                Stubs.Ldap(Stubs.Modify(Dn("status"), "replace", "employeeType", "enabled"));
                WaitForSetting(Address("status"), "AccessModes", null);
                Stubs.Ldap(Stubs.Modify(Dn("status"), "replace", "employeeType", "deleted"));
                WaitForSetting("deleted_" + Address("status"), "AccessModes", "None");
                Assert.Null(cgp.Account(Address("status")));

                // This adds two users in one LDIF, one with an unknown status value and one with
                // none; each must be skipped with its own log line.
                Stubs.Ldap(User("unknown", "employeeType: unknown") + User("missing"));
                Stubs.WaitFor(() => service.Log.Contains("Account status is incorrect, skip") && service.Log.Contains("Account status attribute employeeType is missing, skip"), "the skips");
                Assert.Null(cgp.Account(Address("unknown")));
                Assert.Null(cgp.Account(Address("missing")));
            }
        }

        [Fact]
        public void ANewAccountNameRenamesTheAccount()
        {
            using (cgp)
            using (Start("rename"))
            {
                Stubs.Ldap(User("rename", "employeeType: enabled", "displayName: R"));
                WaitForSetting(Address("rename"), "RealName", "R");
                // Only sAMAccountName changes, so the account keeps its settings under the new
                // name and the old name disappears.
                Stubs.Ldap(Stubs.Modify(Dn("rename"), "replace", "sAMAccountName", "renamed" + Stubs.RunId));
                WaitForSetting(Address("renamed"), "RealName", "R");
                Assert.Null(cgp.Account(Address("rename")));
            }
        }

        [Fact]
        public void OtherKeysMapAttributesAndAMissingOneClearsTheSetting()
        {
            using (cgp)
            using (Start("map", "ADAccountNameAttribute=userPrincipalName", "title=Title"))
            {
                string account = "map" + Stubs.RunId + "@other.test";
                Stubs.Ldap(User("map", "userPrincipalName: " + account, "employeeType: enabled", "displayName: M", "title: Boss"));
                WaitForSetting(account, "Title", "Boss");
                WaitForSetting(account, "RealName", "M");
                // Removing displayName must clear RealName rather than keep the old value.
                Stubs.Ldap(Stubs.Modify(Dn("map"), "delete", "displayName"));
                WaitForSetting(account, "RealName", null);
            }
        }

        [Fact]
        public void TheStatusScriptGivesTheStatus()
        {
            // The script reads the JSON from stdin and prints the title for accounts; noanswer has
            // no title and so gets no status, and it is skipped with the logged failure.
            string script = Stubs.Script(cgp.Dir, "status", "exec python3 -c 'import json,sys; p=json.load(sys.stdin); print(p.get(\"title\", \"\") if p[\"#type#\"] == \"account\" else \"\")'");
            using (cgp)
            using (Service service = Start("script", "ADCGStatusScript=" + script, "ADCGStatusFields=title"))
            {
                Stubs.Ldap(User("script", "title: disabled") + User("noanswer"));
                WaitForSetting(Address("script"), "AccessModes", "None");
                Stubs.WaitFor(() => service.Log.Contains("Failed to execute status script status"), "the skip");
                Assert.Null(cgp.Account(Address("noanswer")));
            }
        }

        [Fact]
        public void PostCreateAndPostUpdateScriptsRunWithTheSettings()
        {
            // Each script appends its stdin to a .runs file beside itself ($0 is its path) and
            // answers ok, so the tests can read the JSON the service sent.
            Stubs.Script(cgp.Dir, "postcreate", "cat >> \"$0.runs\"; echo ok");
            Stubs.Script(cgp.Dir, "postupdate", "cat >> \"$0.runs\"; echo ok");
            string created = Path.Combine(cgp.Dir, "postcreate.runs"), updated = Path.Combine(cgp.Dir, "postupdate.runs");
            using (cgp)
            using (Start("post", "ADCGPostCreateScript=postcreate", "ADCGPostUpdateScript=postupdate"))
            {
                Stubs.Ldap(User("post", "employeeType: enabled", "displayName: P"));
                Stubs.WaitFor(() => File.Exists(created) && File.ReadAllText(created).Contains("\"#accountName#\": \"" + Address("post") + "\""), "the post-create script");
                Stubs.Ldap(Stubs.Modify(Dn("post"), "replace", "displayName", "Q"));
                Stubs.WaitFor(() => File.Exists(updated) && File.ReadAllText(updated).Contains("\"RealName\": \"Q\""), "the post-update script");
            }
        }

        [Fact]
        public void ReduceCacheCutsTheCacheBackToCacheSize()
        {
            using (cgp)
            using (Service service = Start("cache", "CacheSize=2"))
            {
                // Six users against CacheSize=2 push the cache over its size, so a reduce run must
                // log a count of at least one removed element.
                Stubs.Ldap(string.Concat(Enumerable.Range(1, 6).Select(i => User("cache" + i, "employeeType: enabled"))));
                Stubs.WaitFor(() => Regex.IsMatch(service.Log, "Done reduce cache procedure, [1-9][0-9]* random elements removed"), "the reduced cache");
            }
        }

        [Fact]
        public void AGroupIsSetWithItsSettingsAndMembersNames()
        {
            using (cgp)
            using (Start("group", "ADGroupSetReplyTo=info", "ADGroupRealNameAttribute=displayName"))
            {
                // The group's members are a user, a nested group and a contact; the assertions
                // below expect only the first two, listed by name + RunId without a domain.
                Stubs.Ldap(User("member", "employeeType: enabled") + Group("nested", "description: enabled") + Stubs.Entry(Dn("contact"), "contact")
                    + Group("group", "description: enabled", "info: NO", "displayName: Sales \"EU\"", "member: " + Dn("member"), "member: " + Dn("nested"), "member: " + Dn("contact")));
                Stubs.WaitFor(() => cgp.State["groups"][Address("group")] != null && cgp.State["groups"][Address("nested")] != null, "the groups");

                JToken group = cgp.State["groups"][Address("group")];
                Assert.Equal(new[] { "member" + Stubs.RunId, "nested" + Stubs.RunId }, group["members"].Select(member => (string)member).OrderBy(member => member));
                // The test sets only SetReplyTo through info and RealName through displayName,
                // whose quotes come out escaped; the other keys come from the service.
                Assert.Equal("{\"Expand\":\"YES\",\"RealName\":\"Sales \\\"EU\\\"\",\"RejectAutomatic\":\"YES\",\"RemoveAuthor\":\"YES\",\"RemoveToAndCc\":\"YES\",\"SetReplyTo\":\"NO\"}",
                    group["settings"].ToString(Newtonsoft.Json.Formatting.None));
                Assert.Empty(cgp.State["groups"][Address("nested")]["members"]);
            }
        }

        [Fact]
        public void GroupStatusDeletesTheGroupOrSkipsIt()
        {
            using (cgp)
            using (Service service = Start("gstatus"))
            {
                Stubs.Ldap(Group("gstatus", "description: enabled"));
                Stubs.WaitFor(() => cgp.State["groups"][Address("gstatus")] != null, "the group");
                // A deleted group is removed outright, whereas a deleted account is renamed and
                // closed.
                Stubs.Ldap(Stubs.Modify(Dn("gstatus"), "replace", "description", "deleted"));
                Stubs.WaitFor(() => cgp.State["groups"][Address("gstatus")] == null, "the deleted group");

                Stubs.Ldap(Group("gunknown", "description: unknown") + Group("gmissing"));
                Stubs.WaitFor(() => service.Log.Contains("Group status is incorrect, skip") && service.Log.Contains("Group status attribute description is missing, skip"), "the skips");
                // gstatus has been deleted and both later groups skipped, so no group is left.
                Assert.Empty(cgp.State["groups"]);
            }
        }
    }
}
