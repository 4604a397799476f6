/*
 * Builds the one-line text commands that the CLI client writes to the server. Each request class
 * passes its command word to CLIRequest and overrides ToString to append its arguments, and
 * ProcessRequest sends that string as one line. Names are wrapped in double quotes, settings
 * become a dictionary of the form {"key"="value";} and string lists become ("a","b"). The literal
 * value #NULL# is written without quotes in dictionaries. Several classes also expose getters for
 * the values they were built with.
 */
using System.Collections.Generic;

namespace CGP
{

  public class CLIRequest
  {
    protected string command;

    public CLIRequest(string _command)
    {
      command = _command;
    }

    public override string ToString()
    {
      return command;
    }

    /// <summary>
    /// Serializes a settings dictionary; null gives {}. Values have double quotes backslash-escaped
    /// and #NULL# is written bare, so {Name=Jo "J", X=#NULL#} becomes {"Name"="Jo
    /// \"J\"";"X"=#NULL#;}. Keys are quoted as they are.
    /// </summary>
    protected string ToCGPDict(Dictionary<string, string> dict)
    {
      if (dict == null)
        return "{}";
      string str = "{";
      foreach (KeyValuePair<string, string> pair in dict)
      {
        str += "\"" + pair.Key + "\"=";
        if (pair.Value == "#NULL#")
          str += pair.Value + ";";
        else
          str += "\"" + pair.Value.Replace("\"", "\\\"") + "\";";
      }
      str += "}";
      return str;
    }

    /// <summary>
    /// Serializes a string array with escaped quotes; null or empty gives (). The trailing comma is
    /// removed, so {"a","b"} becomes ("a","b").
    /// </summary>
    protected string ToCGPArr(string[] arr)
    {
      if (arr == null || arr.Length == 0)
        return "()";
      string str = "(";
      foreach (string value in arr)
        str += "\"" + value.Replace("\"", "\\\"") + "\",";
      str = str.Remove(str.Length - 1);
      str += ")";
      return str;
    }

  }

  public class CLIUser : CLIRequest
  {
    private string username;

    /// <summary>
    /// Sends USER followed by the name, without quotes.
    /// </summary>
    public CLIUser(string _username) : base("USER")
    {
      username = _username;
    }

    public override string ToString()
    {
      return base.ToString() + " " + username;
    }
  }

  public class CLIPass : CLIRequest
  {
    private string password;

    public CLIPass(string _password) : base("PASS")
    {
      password = _password;
    }

    /// <summary>
    /// ProcessRequest recognises CLIPass and logs PASS ******** in place of this string.
    /// </summary>
    public override string ToString()
    {
      return base.ToString() + " " + password;
    }
  }

  public class CLIApop : CLIRequest
  {
    private string username;
    private string hash;

    public CLIApop(string _username, string _hash) : base("APOP")
    {
      username = _username;
      hash = _hash;
    }

    public override string ToString()
    {
      // The hash is the MD5 hex digest that CLI computes from the greeting salt and the password.
      return base.ToString() + " " + username + " " + hash;
    }
  }

  public class CLIInline : CLIRequest
  {
    /// <summary>
    /// INLINE, NOOP and QUIT take no arguments, so the base ToString sends the bare command word.
    /// </summary>
    public CLIInline() : base("INLINE") { }
  }

  public class CLINoop : CLIRequest
  {
    public CLINoop() : base("NOOP") { }
  }

  public class CLIQuit : CLIRequest
  {
    public CLIQuit() : base("QUIT") { }
  }

  public class CLICreateAccount : CLIRequest
  {
    private string accountName;
    private Dictionary<string, string> settings;

    public string GetAccountName()
    {
      return accountName;
    }

    public Dictionary<string, string> GetSettings()
    {
      return settings;
    }

    public CLICreateAccount(string _accountName, Dictionary<string, string> _settings) : base("CREATEACCOUNT")
    {
      accountName = _accountName;
      settings = _settings;
      // An AccessModes entry of #NULL# is removed before sending; the caller's dictionary is
      // stored by reference, so the removal is also visible to the caller and through GetSettings.
      if (settings.ContainsKey("AccessModes") && settings["AccessModes"] == "#NULL#")
      {
        settings.Remove("AccessModes");
      }
    }

    public override string ToString()
    {
      // Settings {RealName=Jo} for account jo give CREATEACCOUNT "jo" {"RealName"="Jo";}.
      return base.ToString() + " \"" + accountName + "\" " + ToCGPDict(settings);
    }

  }

  public class CLIUpdateAccountSettings : CLIRequest
  {
    private string accountName;
    private Dictionary<string, string> settings;

    public string GetAccountName()
    {
      return accountName;
    }

    public Dictionary<string, string> GetSettings()
    {
      return settings;
    }

    public CLIUpdateAccountSettings(string _accountName, Dictionary<string, string> _settings) : base("UPDATEACCOUNTSETTINGS")
    {
      accountName = _accountName;
      settings = _settings;
    }

    public override string ToString()
    {
      return base.ToString() + " \"" + accountName + "\" " + ToCGPDict(settings);
    }
  }

  public class CLIRenameAccount : CLIRequest
  {
    private string oldName;
    private string newName;

    public string GetOldName()
    {
      return oldName;
    }

    public string GetNewName()
    {
      return newName;
    }
    public CLIRenameAccount(string _oldName, string _newName) : base("RENAMEACCOUNT")
    {
      oldName = _oldName;
      newName = _newName;
    }

    public override string ToString()
    {
      // Produces RENAMEACCOUNT "old" into "new".
      return base.ToString() + " \"" + oldName + "\" into \"" + newName + "\"";
    }
  }

  public class CLIDeleteAccount : CLIRequest
  {
    private string accountName;

    public CLIDeleteAccount(string _accountName) : base("DELETEACCOUNT")
    {
      accountName = _accountName;
    }

    public override string ToString()
    {
      return base.ToString() + " \"" + accountName + "\"";
    }
  }

  public class CLIRoute : CLIRequest
  {
    private string address;

    public CLIRoute(string _address) : base("ROUTE")
    {
      address = _address;
    }

    public override string ToString()
    {
      return base.ToString() + " \"" + address + "\"";
    }
  }

  public class CLIRunScript : CLIRequest
  {
    private string accountName;
    private string programName;
    private Dictionary<string, string> param;

    public CLIRunScript(string _accountName, string _programName, Dictionary<string, string> _param) : base("RUNSCRIPT")
    {
      accountName = _accountName;
      programName = _programName;
      param = _param;
    }

    public override string ToString()
    {
      // Account a, program p and params {k=v} give RUNSCRIPT "a" PROGRAM "p" PARAM {"k"="v";};
      // null params send {}.
      return base.ToString() + " \"" + accountName + "\" PROGRAM \"" + programName + "\" PARAM " + ToCGPDict(param);
    }
  }

  public class CLIGetAccountAliases : CLIRequest
  {
    private string accountName;

    public CLIGetAccountAliases(string _accountName) : base("GETACCOUNTALIASES")
    {
      accountName = _accountName;
    }

    public override string ToString()
    {
      return base.ToString() + " \"" + accountName + "\"";
    }
  }

  public class CLISetAccountAliases : CLIRequest
  {
    private string accountName;
    private string[] newAliases;

    public CLISetAccountAliases(string _accountName, string[] _newAliases) : base("SETACCOUNTALIASES")
    {
      accountName = _accountName;
      newAliases = _newAliases;
    }

    public override string ToString()
    {
      // A null or empty alias array sends SETACCOUNTALIASES "a" ().
      return base.ToString() + " \"" + accountName + "\" " + ToCGPArr(newAliases);
    }
  }

  public class CLICreateGroup : CLIRequest
  {
    private string groupName;
    private Dictionary<string, string> settings;
    private string[] members;

    public string GetGroupName()
    {
      return groupName;
    }

    public Dictionary<string, string> GetSettings()
    {
      return settings;
    }

    public string[] GetMembers()
    {
      return members;
    }

    public CLICreateGroup(string _groupName, Dictionary<string, string> _settings, string[] _members) : base("CREATEGROUP")
    {
      groupName = _groupName;
      settings = _settings;
      members = _members;
    }

    /// <summary>
    /// Writes the settings inline, as ToCGPDict does, then appends Members as the last key.
    /// Settings must not be null, since they are enumerated directly. Group g, settings
    /// {RealName=G} and members {x,y} give CREATEGROUP "g" {"RealName"="G";"Members"=("x","y");}.
    /// </summary>
    public override string ToString()
    {
      string str = "{";
      foreach (KeyValuePair<string, string> pair in settings)
      {
        str += "\"" + pair.Key + "\"=";
        if (pair.Value == "#NULL#")
          str += pair.Value + ";";
        else
          str += "\"" + pair.Value.Replace("\"", "\\\"") + "\";";
      }
      str += "\"Members\"=" + ToCGPArr(members) + ";}";
      return base.ToString() + " \"" + groupName + "\" " + str;
    }
  }

  public class CLISetGroup : CLIRequest
  {
    private string groupName;
    private Dictionary<string, string> settings;
    private string[] members;

    public string GetGroupName()
    {
      return groupName;
    }

    public Dictionary<string, string> GetSettings()
    {
      return settings;
    }

    public string[] GetMembers()
    {
      return members;
    }

    public CLISetGroup(string _groupName, Dictionary<string, string> _settings, string[] _members) : base("SETGROUP")
    {
      groupName = _groupName;
      settings = _settings;
      members = _members;
    }

    /// <summary>
    /// Same layout as CLICreateGroup under the SETGROUP command; null or empty members send
    /// "Members"=().
    /// </summary>
    public override string ToString()
    {
      string str = "{";
      foreach (KeyValuePair<string, string> pair in settings)
      {
        str += "\"" + pair.Key + "\"=";
        if (pair.Value == "#NULL#")
          str += pair.Value + ";";
        else
          str += "\"" + pair.Value.Replace("\"", "\\\"") + "\";";
      }
      str += "\"Members\"=" + ToCGPArr(members) + ";}";
      return base.ToString() + " \"" + groupName + "\" " + str;
    }
  }

  public class CLIDeleteGroup : CLIRequest
  {
    private string groupName;

    public CLIDeleteGroup(string _groupName) : base("DELETEGROUP")
    {
      groupName = _groupName;
    }

    public override string ToString()
    {
      return base.ToString() + " \"" + groupName + "\"";
    }
  }

}
