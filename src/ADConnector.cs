/*
 * Holds one LdapConnection to the given address for subclasses to use; Connect replaces any
 * earlier connection after disposing it, and Dispose releases whichever connection is current.
 */
using System;
using System.DirectoryServices.Protocols;

namespace ADSync_CGP
{
    /// <summary>
    /// LDAP connection to the AD domain controller, shared by ADSearcher and ADChangeNotifier
    /// </summary>
    public class ADConnector : IDisposable
    {
        protected LdapConnection connection;
        protected Log log;

        public ADConnector(string _address, Log _log)
        {
            log = _log;
            Connect(_address);
        }

        protected void Connect(string address)
        {
            log.Write(4, "Connecting to AD: " + address);

            // Disposing first keeps a reconnect from leaving the old connection open.
            if (connection != null) connection.Dispose();
            connection = new LdapConnection(address);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && connection != null) connection.Dispose();
        }
    }
}
