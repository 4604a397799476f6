using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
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
                Assert.Equal(121, pages.Sum(page => page.Entries.Count));
            }
        }

        [Fact]
        public void ObjectChangedFiresWithTheModifiedEntry()
        {
            string ou = Stubs.NewOU("notify", 1);
            string dn = "CN=notify" + Stubs.RunId + "1," + ou;
            List<SearchResultEntry> changed = new List<SearchResultEntry>();

            using (ADChangeNotifier notifier = new ADChangeNotifier("127.0.0.1:389", new[] { "sAMAccountName", "displayName" }, Stubs.Log()))
            {
                notifier.ObjectChanged += (sender, e) => { lock (changed) changed.Add(e.Result); };
                notifier.Register(ou);
                Stubs.Ldap(Stubs.Modify(dn, "replace", "displayName", "Changed"));

                Stubs.WaitFor(() => { lock (changed) return changed.Any(entry => entry.DistinguishedName == dn && (string)entry.Attributes["displayName"][0] == "Changed"); }, "the notification");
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
