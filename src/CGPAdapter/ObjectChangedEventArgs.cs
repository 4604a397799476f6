/*
 * Carries one changed LDAP search entry from the change notifier to ObjectChanged handlers.
 */
using System;
using System.DirectoryServices.Protocols;

namespace ADSync_CGP {

  public class ObjectChangedEventArgs : EventArgs
  {
    public ObjectChangedEventArgs(SearchResultEntry entry)
    {
      Result = entry;
    }

    public SearchResultEntry Result { get; set; }
  }
}
