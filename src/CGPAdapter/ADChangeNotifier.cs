/*
 * Watches directory subtrees over LDAP and raises ObjectChanged for each changed entry the server
 * reports. Register starts a long-running asynchronous subtree search that carries a
 * change-notification control, and records the request against its base DN. The server's partial
 * results arrive on Notify, which wraps each entry in an ObjectChangedEventArgs. When a request
 * fails, Notify looks up the DN by its async handle and registers it again, reconnecting first for
 * one error code. Dispose aborts every request still in the map before the base class is disposed.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading;

namespace ADSync_CGP
{
  public class ADChangeNotifier : ADConnector
  {
    /// <summary>
    /// Maps each async request to its base DN so Notify can re-register the same subtree and
    /// Dispose can abort it; re-registering adds a new entry and keeps the old one.
    /// </summary>
    private Dictionary<IAsyncResult, string> results = new Dictionary<IAsyncResult, string>();
    private List<string> attributes = new List<string>();
    private bool disposed = false;
    private string address = null;

    public ADChangeNotifier(string _address, IEnumerable<string> _attributes, Log log) : base(_address, log)
    {
      address = _address;
      attributes.AddRange(_attributes);
    }

    public void Register(string dn)
    {
      try
      {
        log.Write(1, "Registering search request: " + dn);
        SearchRequest searchRequest = new SearchRequest(dn, "(objectClass=*)", SearchScope.Subtree, attributes.ToArray());
        searchRequest.Controls.Add(new DirectoryNotificationControl());
        // The year-long timeout and ReturnPartialResultsAndNotifyCallback keep the request open
        // and call Notify each time the server pushes changed entries.
        IAsyncResult result = connection.BeginSendRequest(searchRequest, TimeSpan.FromDays(365), PartialResultProcessing.ReturnPartialResultsAndNotifyCallback, Notify, searchRequest);
        results[result] = dn;
      }
      catch (Exception ex)
      {
        log.Write(1, ex.Message);
      }
    }

    private void Notify(IAsyncResult result)
    {
      try
      {
        PartialResultsCollection prc = connection.GetPartialResults(result);
        foreach (SearchResultEntry entry in prc)
        {
          OnObjectChanged(new ObjectChangedEventArgs(entry));
        }
      }
      catch (LdapException ex)
      {
        log.Write(1, ex.Message);
        // Code 85 re-registers the same DN at once, code 81 first reconnects with the stored
        // address, and any other LDAP code is only logged.
        if (ex.ErrorCode == 85)
          Register(results[result]);
        else if (ex.ErrorCode == 81)
        {
          Connect(address);
          Register(results[result]);
        }
      }
      catch (DirectoryOperationException ex)
      {
        log.Write(1, ex.Message);
        Thread.Sleep(1000);
        Register(results[result]);
      }
      catch (Exception ex)
      {
        log.Write(1, ex.Message);
      }
    }

    private void OnObjectChanged(ObjectChangedEventArgs args)
    {
      if (ObjectChanged != null)
      {
        ObjectChanged(this, args);
      }
    }

    public event EventHandler<ObjectChangedEventArgs> ObjectChanged;

    protected override void Dispose(bool disposing)
    {
      // A repeated Dispose call returns here, so requests are aborted only once.
      if (disposed)
        return;

      if (disposing)
      {
        try
        {
          foreach (IAsyncResult result in results.Keys)
            connection.Abort(result);
        }
        catch (Exception ex)
        {
          log.Write(1, "ADChangeNotifier: " + ex.Message);
        }
      }
      disposed = true;
      base.Dispose(disposing);
    }
  }
}
