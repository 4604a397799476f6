// Stand-in for .NET's System.DirectoryServices.Protocols (requests, responses, controls,
// entries and errors), for Mono, whose own copy throws NotImplementedException.
// Only the members that ADSync-CGP calls; LdapConnection.cs hands the LDAP work on to
// Novell.Directory.Ldap.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ldap = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
  public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

  public enum PartialResultProcessing { NoPartialResultSupport, ReturnPartialResults, ReturnPartialResultsAndNotifyCallback }

  public class DirectoryControl
  {
    private byte[] value;

    /// <summary>
    /// _serverSide is dropped and no ServerSide property exists here, unlike .NET's
    /// DirectoryControl, which keeps it.
    /// </summary>
    public DirectoryControl(string _type, byte[] _value, bool _isCritical, bool _serverSide)
    {
      Type = _type;
      value = _value;
      IsCritical = _isCritical;
    }

    public string Type { get; private set; }

    public bool IsCritical { get; private set; }

    public virtual byte[] GetValue()
    {
      return value;
    }
  }

  /// <summary>
  /// Paged results control (RFC 2696): its value is the BER sequence { page size, cookie }
  /// </summary>
  public class PageResultRequestControl : DirectoryControl
  {
    public const string Oid = "1.2.840.113556.1.4.319";

    public PageResultRequestControl(int _pageSize) : base(Oid, null, true, true)
    {
      PageSize = _pageSize;
      Cookie = new byte[0];
    }

    public int PageSize { get; set; }

    public byte[] Cookie { get; set; }

    public override byte[] GetValue()
    {
      Ldap.Asn1.Asn1Sequence sequence = new Ldap.Asn1.Asn1Sequence(2);
      sequence.add(new Ldap.Asn1.Asn1Integer(PageSize));
      sequence.add(new Ldap.Asn1.Asn1OctetString(SupportClass.ToSByteArray(Cookie)));
      return SupportClass.ToByteArray(sequence.getEncoding(new Ldap.Asn1.LBEREncoder()));
    }
  }

  public class PageResultResponseControl : DirectoryControl
  {
    public PageResultResponseControl(byte[] _value) : base(PageResultRequestControl.Oid, _value, false, true)
    {
      Ldap.Asn1.Asn1Sequence sequence = (Ldap.Asn1.Asn1Sequence)new Ldap.Asn1.LBERDecoder().decode(SupportClass.ToSByteArray(_value));
      // Only the cookie at index 1 is read; the size at index 0 is skipped, whereas .NET also
      // exposes it as TotalCount.
      Cookie = SupportClass.ToByteArray(((Ldap.Asn1.Asn1OctetString)sequence.get_Renamed(1)).byteValue());
    }

    public byte[] Cookie { get; private set; }
  }

  /// <summary>
  /// Active Directory's change notification control
  /// </summary>
  public class DirectoryNotificationControl : DirectoryControl
  {
    public DirectoryNotificationControl() : base("1.2.840.113556.1.4.528", null, true, true)
    {
    }
  }

  public abstract class DirectoryRequest
  {
    private List<DirectoryControl> controls = new List<DirectoryControl>();

    public List<DirectoryControl> Controls
    {
      get { return controls; }
    }
  }

  public class SearchRequest : DirectoryRequest
  {
    public SearchRequest(string _distinguishedName, string _ldapFilter, SearchScope _searchScope, params string[] _attributeList)
    {
      DistinguishedName = _distinguishedName;
      Filter = _ldapFilter;
      Scope = _searchScope;
      Attributes = _attributeList;
    }

    public string DistinguishedName { get; set; }

    public string Filter { get; set; }

    public SearchScope Scope { get; set; }

    public string[] Attributes { get; set; }
  }

  public abstract class DirectoryResponse
  {
    public DirectoryControl[] Controls { get; internal set; }
  }

  public class SearchResponse : DirectoryResponse
  {
    private List<SearchResultEntry> entries = new List<SearchResultEntry>();

    public List<SearchResultEntry> Entries
    {
      get { return entries; }
    }
  }

  public class SearchResultEntry
  {
    private SearchResultAttributeCollection attributes = new SearchResultAttributeCollection();

    internal SearchResultEntry(Ldap.LdapEntry entry)
    {
      DistinguishedName = entry.DN;
      foreach (Ldap.LdapAttribute attribute in entry.getAttributeSet())
        attributes[attribute.Name.ToLowerInvariant()] = new DirectoryAttribute(attribute.ByteValueArray);
    }

    public string DistinguishedName { get; private set; }

    public SearchResultAttributeCollection Attributes
    {
      get { return attributes; }
    }
  }

  /// <summary>
  /// An entry's attributes by name, in lower case; names are compared case-insensitively
  /// </summary>
  public class SearchResultAttributeCollection : Dictionary<string, DirectoryAttribute>
  {
    public SearchResultAttributeCollection() : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    public bool Contains(string attributeName)
    {
      return ContainsKey(attributeName);
    }

    public ICollection<string> AttributeNames
    {
      get { return Keys; }
    }
  }

  public class DirectoryAttribute
  {
    private string[] values;

    internal DirectoryAttribute(sbyte[][] _values)
    {
      values = _values.Select(value => Encoding.UTF8.GetString(SupportClass.ToByteArray(value))).ToArray();
    }

    public object this[int index]
    {
      get { return values[index]; }
    }

    /// <summary>
    /// Every value decoded as UTF-8 text: ADSync-CGP asks for typeof(string) only
    /// </summary>
    public object[] GetValues(Type valuesType)
    {
      // valuesType is ignored, so strings come back even for typeof(byte[]), for which .NET
      // returns byte arrays.
      return values.ToArray<object>();
    }
  }

  public class PartialResultsCollection : List<SearchResultEntry>
  {
  }

  public class DirectoryException : Exception
  {
    public DirectoryException(string message) : base(message)
    {
    }
  }

  /// <summary>
  /// The server answered with a result code other than success
  /// </summary>
  public class DirectoryOperationException : DirectoryException
  {
    public DirectoryOperationException(string message) : base(message)
    {
    }
  }

  /// <summary>
  /// The connection failed: ErrorCode 81 is "server down"
  /// </summary>
  public class LdapException : DirectoryException
  {
    public LdapException(int _errorCode, string message) : base(message)
    {
      ErrorCode = _errorCode;
    }

    public int ErrorCode { get; private set; }
  }
}
