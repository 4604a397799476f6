using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ADSync_CGP.Tests
{
    public class ADTests
    {
        [Fact]
        public void FindAllReadsEveryPage()
        {
            using (ADSearcher searcher = new ADSearcher("127.0.0.1:389", Stubs.Log()))
            {
                List<SearchResponse> pages = searcher.FindAll(Stubs.BigOU, new[] { "sAMAccountName" });

                Assert.True(pages.Count > 1);
                // 121 is the 120 users of BigOU plus the OU entry itself, so the paged search
                // covers the base object too and must read more than one page to reach them all.
                Assert.Equal(121, pages.Sum(page => page.Entries.Count));
            }
        }

        [Fact]
        public void ObjectChangedFiresWithTheModifiedEntry()
        {
            string ou = Stubs.NewOU("notify", 1);
            string dn = "CN=notify" + Stubs.RunId + "1," + ou;
            List<SearchResultEntry> changed = new List<SearchResultEntry>();
            string logDir = Stubs.TempDir();
            // It checks under the same lock the handler takes, because notifications can add
            // entries while WaitFor polls.
            Func<string, bool> notified = value => { lock (changed) return changed.Any(entry => entry.DistinguishedName == dn && (string)entry.Attributes["displayName"][0] == value); };

            using (ADChangeNotifier notifier = new ADChangeNotifier("127.0.0.1:389", new[] { "sAMAccountName", "displayName" }, Stubs.Log(logDir)))
            {
                notifier.ObjectChanged += (sender, e) => { lock (changed) changed.Add(e.Result); };
                notifier.Register(ou);
                Stubs.Ldap(Stubs.Modify(dn, "replace", "displayName", "Changed"));
                Stubs.WaitFor(() => notified("Changed"), "the notification");

                // the connection to AD is lost: the search is registered again on a new one
                Stubs.Run("ss", "-K state established dst 127.0.0.1 dport = :389");
                // Two log lines are the first registration and the one made on the new connection
                // after ss -K has killed the established socket to port 389.
                Stubs.WaitFor(() => Regex.Matches(Stubs.ReadLog(logDir), "Registering search request").Count == 2, "the search again");
                Stubs.Ldap(Stubs.Modify(dn, "replace", "displayName", "Again"));
                Stubs.WaitFor(() => notified("Again"), "the notification after the reconnect");
            }
        }

        [Fact]
        public void FindByDnOfAMissingObjectThrows()
        {
            string ou = Stubs.NewOU("find");
            using (ADSearcher searcher = new ADSearcher("127.0.0.1:389", Stubs.Log()))
                Assert.Throws<DirectoryOperationException>(() => searcher.FindByDn("CN=nobody," + ou));
        }
    }
}
