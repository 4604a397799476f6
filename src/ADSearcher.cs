using System.DirectoryServices.Protocols;
using System.Collections.Generic;

namespace ADSync_CGP
{
    /// <summary>
    /// Issue new search request by distinguished name
    /// </summary>
    public class ADSearcher : ADConnector
    {
        bool disposed = false;

        public ADSearcher(string address, Log log) : base(address, log)
        {
        }

        /// <summary>
        /// Searches from dn down through its whole subtree with a match-all filter. A null
        /// attribute list asks for all attributes. Callers read only Entries[0].
        /// </summary>
        public SearchResponse FindByDn(string dn)
        {
            string filter = "(objectClass=*)";

            log.Write(4, string.Format("Perform ldap search request for: dn={0} filter={1}", dn, filter));

            SearchRequest request = new SearchRequest(dn, filter, SearchScope.Subtree, null);

            return (SearchResponse)connection.SendRequest(request);
        }

        /// <summary>
        /// Reads the whole subtree under baseDN in pages of 100 entries. Each SearchResponse in the
        /// returned list is one page, in server order.
        /// </summary>
        public List<SearchResponse> FindAll(string baseDN, string[] attributeList)
        {
            List<SearchResponse> searchResponses = new List<SearchResponse>();

            //HINT: Create main search response
            SearchResponse response = null;

            //HINT: Set search page size
            int pageSize = 100;

            //HINT: Set search filter
            string filter = "(objectClass=*)";

            log.Write(4, string.Format("Perform ldap search request for all records within subtree: dn={0} filter={1}", baseDN, filter));

            //HINT: Create paged search control object
            PageResultRequestControl control = new PageResultRequestControl(pageSize);

            //HINT: Create the response control
            PageResultResponseControl result;

            //HINT: Create ldap search request object
            SearchRequest request = new SearchRequest(baseDN, filter, SearchScope.Subtree, attributeList);

            //HINT: Add paged search control object in the search request
            request.Controls.Add(control);

            // The same request and control object are resent each pass. The cookie the server
            // returns resumes the search where the last page ended.
            while (true)
            {
                //HINT: Get response from the server
                response = (SearchResponse)connection.SendRequest(request);

                //HINT: Add the response in our search response list
                searchResponses.Add(response);

                //HINT: Get the response control from response controls.
                result = (PageResultResponseControl)response.Controls[0];

                //HINT: If result cookie length = 0, break the looping
                if (result.Cookie.Length == 0)
                {
                    break;
                }

                //HINT: Update a cookies value in paged search control object
                control.Cookie = result.Cookie;
            }

            return searchResponses;
        }

        /// <summary>
        /// The disposed flag makes repeated calls return early, so the base is disposed only once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing)
            {
                //HINT: Cleanup managed resources
            }

            disposed = true;

            base.Dispose(disposing);
        }
    }
}
