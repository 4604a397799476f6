/*
 * Parses single reply lines from the server. CLIResponse splits a line into a leading numeric code
 * and the text after it, and keeps the raw line. The subclasses reparse that text for the
 * greeting's APOP salt, an alias list or a routing triple. Each subclass leaves its fields null
 * when the code or the text is not what it expects.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CGP
{

  public class CLIResponse
  {

    private int code;
    private string text;
    private string rawText;

    /// <summary>
    /// A null or empty line leaves code 0 and text null. "201 (a,b)" gives code 201 and text
    /// "(a,b)"; a line without a leading number and whitespace becomes CODE_OK with the whole line
    /// as text.
    /// </summary>
    public CLIResponse(string line)
    {
      if (string.IsNullOrEmpty(line))
        return;
      rawText = line;
      Regex codeRegex = new Regex(@"^(\d+)\s(.*)$");
      Match codeMatch = codeRegex.Match(line);
      if (codeMatch.Success)
      {
        code = int.Parse(codeMatch.Groups[1].Value);
        text = codeMatch.Groups[2].Value;
      }
      else
      {
        code = CLI.CODE_OK;
        text = line;
      }
    }

    public int GetCode()
    {
      return code;
    }

    public string GetText()
    {
      return text;
    }

    public override string ToString()
    {
      return rawText;
    }

  }

  public class CLILoginPrompt : CLIResponse
  {

    private string salt;

    public CLILoginPrompt(string line) : base(line)
    {
      string text = GetText();
      if (GetCode() != CLI.CODE_OK || string.IsNullOrEmpty(text))
      {
        salt = null;
      }
      else
      {
        // Captures from the first < to the last > around an @, brackets included; for "200 ready
        // <12.34@host>" the salt is <12.34@host>.
        Regex saltRegex = new Regex(@"(\<.*\@.*\>)");
        Match saltMatch = saltRegex.Match(text);
        if (saltMatch.Success)
        {
          salt = saltMatch.Groups[1].Value;
        }
        else
        {
          salt = null;
        }
      }
    }

    public string GetSalt()
    {
      return salt;
    }

  }

  public class CLIAliases : CLIResponse
  {

    private List<string> aliases;

    public CLIAliases(string line) : base(line)
    {
      string text = GetText();
      // Needs CODE_DATA and text wrapped in parentheses. The text "(a,b,,c)" gives [a, b, c]: it
      // is split on commas only, and empty parts are dropped.
      if (GetCode() != CLI.CODE_DATA || string.IsNullOrEmpty(text) ||
          text.Length < 2 || !(text[0] == '(' && text[text.Length - 1] == ')'))
      {
        aliases = null;
      }
      else
      {
        aliases = new List<string>();
        text = text.Substring(1, text.Length - 2);
        string[] parsedAliases = text.Split(',');
        foreach (string alias in parsedAliases)
          if (!string.IsNullOrEmpty(alias))
            aliases.Add(alias);
      }
    }

    public List<string> GetAliases()
    {
      return aliases;
    }
  }

  public class CLIRouting : CLIResponse
  {

    private string module;
    private string host;
    private string address;

    public CLIRouting(string line) : base(line)
    {
      if (GetCode() != CLI.CODE_DATA || string.IsNullOrEmpty(GetText()))
        return;
      // The groups are greedy, so extra commas end up in module: (L,h,a) gives module L, host h
      // and address a, while (x,y,h,a) gives module x,y. Text that does not match leaves all three
      // null.
      Regex routeRegex = new Regex(@"^\((.*),(.*),(.*)\)$");
      Match routeMatch = routeRegex.Match(GetText());
      if (routeMatch.Success)
      {
        module = routeMatch.Groups[1].Value;
        host = routeMatch.Groups[2].Value;
        address = routeMatch.Groups[3].Value;
      }
    }

    public string GetModule()
    {
      return module;
    }

    public string GetHost()
    {
      return host;
    }

    public string GetAddress()
    {
      return address;
    }
  }

}
