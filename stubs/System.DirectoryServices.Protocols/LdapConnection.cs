// Stand-in for .NET's System.DirectoryServices.Protocols.LdapConnection, for Mono, whose own
// copy throws NotImplementedException. Searches, synchronous and asynchronous with partial
// results, are handed on to Novell.Directory.Ldap; the client binds with no credentials.
using System.Linq;
using System.Threading;
using Ldap = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
  public class LdapConnection : IDisposable
  {
    private const int ServerDown = 81;

    private string host;
    private int port = 389;
    private Ldap.LdapConnection ldap;

    private class SearchResult : IAsyncResult
    {
      public Ldap.LdapSearchQueue Queue;
      public PartialResultsCollection Entries = new PartialResultsCollection();
      public Exception Error;
      public bool Aborted;
      private ManualResetEvent done = new ManualResetEvent(false);

      public object AsyncState { get; set; }

      public WaitHandle AsyncWaitHandle
      {
        get { return done; }
      }

      public bool CompletedSynchronously
      {
        get { return false; }
      }

      public bool IsCompleted
      {
        get { return done.WaitOne(0); }
      }

      public void Complete(Exception error)
      {
        Error = error;
        done.Set();
      }
    }

    /// <summary>
    /// server is "host" or "host:port"
    /// </summary>
    public LdapConnection(string server)
    {
      string[] parts = server.Split(':');
      host = parts[0];
      if (parts.Length > 1) port = int.Parse(parts[1]);
    }

    /// <summary>
    /// A lost or refused connection, as .NET reports it
    /// </summary>
    private static LdapException Unavailable(string message)
    {
      return new LdapException(ServerDown, "The LDAP server is unavailable: " + message);
    }

    private Ldap.LdapSearchQueue Search(SearchRequest request)
    {
      try
      {
        if (ldap == null || !ldap.Connected)
        {
          ldap = new Ldap.LdapConnection();
          ldap.Connect(host, port);
        }
        Ldap.LdapSearchConstraints constraints = new Ldap.LdapSearchConstraints();
        constraints.setControls(request.Controls.Select(control => new Ldap.LdapControl(control.Type, control.IsCritical,
          control.GetValue() == null ? null : SupportClass.ToSByteArray(control.GetValue()))).ToArray());
        return ldap.Search(request.DistinguishedName, (int)request.Scope, request.Filter, request.Attributes, false, (Ldap.LdapSearchQueue)null, constraints);
      }
      catch (Ldap.LdapException ex)
      {
        throw Unavailable(ex.Message);
      }
    }

    /// <summary>
    /// Next entry of a search, or its final result as a SearchResponse holding its controls
    /// </summary>
    private object Next(Ldap.LdapSearchQueue queue)
    {
      Ldap.LdapMessage message;
      try
      {
        message = queue.getResponse();
      }
      catch (Ldap.LdapException ex)
      {
        throw Unavailable(ex.Message);
      }
      if (message is Ldap.LdapSearchResult)
        return new SearchResultEntry(((Ldap.LdapSearchResult)message).Entry);

      Ldap.LdapResponse result = message as Ldap.LdapResponse;
      if (result == null)
        return null; // a referral: not followed
      if (result.ResultCode == Ldap.LdapException.CONNECT_ERROR || result.ResultCode == Ldap.LdapException.SERVER_DOWN)
        throw Unavailable(Ldap.LdapException.resultCodeToString(result.ResultCode)); // the connection was lost
      if (result.ResultCode != 0)
        throw new DirectoryOperationException(Ldap.LdapException.resultCodeToString(result.ResultCode) + " " + result.ErrorMessage);

      SearchResponse response = new SearchResponse();
      response.Controls = (result.Controls ?? new Ldap.LdapControl[0]).Select(control => control.ID == PageResultRequestControl.Oid
        ? new PageResultResponseControl(SupportClass.ToByteArray(control.getValue()))
        : new DirectoryControl(control.ID, SupportClass.ToByteArray(control.getValue()), control.Critical, true)).ToArray();
      return response;
    }

    /// <summary>
    /// Only search requests are handled: any other DirectoryRequest fails the cast, whereas .NET's
    /// SendRequest also takes add, modify, delete and other requests.
    /// </summary>
    public DirectoryResponse SendRequest(DirectoryRequest request)
    {
      Ldap.LdapSearchQueue queue = Search((SearchRequest)request);
      PartialResultsCollection entries = new PartialResultsCollection();
      while (true)
      {
        object next = Next(queue);
        if (next is SearchResultEntry)
          entries.Add((SearchResultEntry)next);
        else if (next is SearchResponse)
        {
          ((SearchResponse)next).Entries.AddRange(entries);
          return (SearchResponse)next;
        }
      }
    }

    /// <summary>
    /// Starts a search and calls callback each time entries arrive, and once when it ends
    /// </summary>
    public IAsyncResult BeginSendRequest(DirectoryRequest request, TimeSpan requestTimeout, PartialResultProcessing partialMode, AsyncCallback callback, object state)
    {
      // requestTimeout and partialMode are ignored, so the search never times out and the callback
      // runs as entries arrive whatever mode is passed; .NET honors both arguments.
      SearchResult search = new SearchResult { Queue = Search((SearchRequest)request), AsyncState = state };
      Thread reader = new Thread(() =>
      {
        while (!search.IsCompleted)
        {
          try
          {
            object next = Next(search.Queue);
            if (next is SearchResultEntry)
              lock (search.Entries) search.Entries.Add((SearchResultEntry)next);
            else if (next is SearchResponse)
              search.Complete(null);
            else
              continue;
          }
          catch (Exception ex)
          {
            search.Complete(ex);
          }
          if (!search.Aborted)
            callback(search);
        }
      });
      reader.IsBackground = true;
      reader.Start();
      return search;
    }

    /// <summary>
    /// The entries that arrived since the last call; the search's error once none are left
    /// </summary>
    public PartialResultsCollection GetPartialResults(IAsyncResult asyncResult)
    {
      SearchResult search = (SearchResult)asyncResult;
      PartialResultsCollection entries = new PartialResultsCollection();
      lock (search.Entries)
      {
        entries.AddRange(search.Entries);
        search.Entries.Clear();
      }
      if (entries.Count == 0 && search.Error != null)
        throw search.Error;
      return entries;
    }

    public void Abort(IAsyncResult asyncResult)
    {
      SearchResult search = (SearchResult)asyncResult;
      search.Aborted = true;
      if (!search.IsCompleted && ldap.Connected)
        ldap.Abandon(search.Queue);
    }

    public void Dispose()
    {
      if (ldap != null && ldap.Connected)
        ldap.Disconnect();
    }
  }
}
