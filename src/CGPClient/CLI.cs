/*
 * Keeps one authenticated text session with a server open and sends it one-line commands. The
 * constructor tries each address until a socket connects, reads the greeting, logs in with APOP or
 * USER/PASS, sends INLINE and then starts a background keep-alive thread. Every command goes
 * through ProcessRequest, which serializes access with a mutex, writes the request's ToString form
 * and reads one reply line. A failure clears isConnected and leaves the reason in errorText and
 * errorCode. The keep-alive thread then reconnects with the same steps, and sends NOOP after a
 * minute without traffic. Logout stops that thread and closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using ADSync_CGP;
using System.Security.Cryptography;



namespace CGP
{

  public class CLI
  {

    private Log log;
    private Mutex mutex;

    private string errorText;
    /// <summary>
    /// Unix time in seconds of the last successful exchange; the keep-alive thread compares it with
    /// pingTimeout.
    /// </summary>
    private int lastAccess;
    private Thread kaThread;

    // Server login credentials
    private string login;
    private string password;
    // Server connection parametes
    private string[] address;
    private int port;
    private bool ssl;
    private bool secure;
    private string domain;

    /// <summary>
    /// Compared with the leading number of each reply; CODE_DATA marks replies that carry a data
    /// value, which ROUTE, RUNSCRIPT and GETACCOUNTALIASES expect.
    /// </summary>
    public const int CODE_OK = 200;
    public const int CODE_DATA = 201;
    public const int CODE_PASSWORD = 300;
    public const int CODE_INTERNAL = 500;
    public const int CODE_ACCOUNT_EXISTS = 520;
    public const int CODE_UNKNOWN_USER_ACCOUNT = 513;
    public const int CODE_GROUP_EXISTS = 523;
    public const int CODE_GROUP_NOT_FOUND = 552;

    private int errorCode;

    private Socket socket;
    /// <summary>
    /// isActive keeps the keep-alive thread and the Reconnect loop running until Logout;
    /// isConnected is cleared by any failed exchange and set again only after a full login.
    /// </summary>
    private bool isActive;
    private bool isConnected;

    private int GetTime()
    {
      // Seconds since the Unix epoch, truncated to int; only the difference between two calls is
      // used.
      return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
    }

    /// <summary>
    /// Returns null when sending fails or the reply line is empty, after clearing isConnected and
    /// storing the socket's error text; callers treat null as a lost connection. The mutex makes a
    /// send and its matching read one unit, so the keep-alive thread and callers never interleave
    /// their lines. PASS requests are logged masked.
    /// </summary>
    public CLIResponse ProcessRequest<T>(T request)
    {
      mutex.WaitOne();
      log.Write(4, "CLI request: " + (request is CLIPass ? "PASS ********" : request.ToString()));
      // SendMessage returns true on failure, not on success.
      if (socket.SendMessage(request.ToString()))
      {
        isConnected = false;
        errorText = "Send socket error: " + socket.GetErrorText();
        mutex.ReleaseMutex();
        return null;
      }
      string serverResp = socket.ReadLine();
      if (string.IsNullOrEmpty(serverResp))
      {
        isConnected = false;
        errorText = socket.GetErrorText();
        mutex.ReleaseMutex();
        return null;
      }
      log.Write(4, "CLI response: " + serverResp);
      lastAccess = GetTime();
      mutex.ReleaseMutex();
      return new CLIResponse(serverResp);
    }

    // Authentication methods

    private bool Login(string login, string password)
    {
      // Returns true on failure, as do Apop, Inline and Noop. USER must be answered with
      // CODE_PASSWORD before PASS is sent, and PASS must be answered with CODE_OK; any other code
      // is kept in errorText and errorCode.
      CLIResponse cliResp = ProcessRequest(new CLIUser(login));
      if (cliResp == null)
      {
        isConnected = false;
        return true;
      }
      else if (cliResp.GetCode() != CODE_PASSWORD)
      {
        errorText = cliResp.GetText();
        errorCode = cliResp.GetCode();
        return true;
      }
      else
      {
        cliResp = ProcessRequest(new CLIPass(password));
        if (cliResp == null)
        {
          isConnected = false;
          return true;
        }
        else if (cliResp.GetCode() != CODE_OK)
        {
          errorText = cliResp.GetText();
          errorCode = cliResp.GetCode();
          return true;
        }
      }
      return false;
    }

    private bool Apop(string login, string password, string salt)
    {
      // The salt taken from the greeting, angle brackets included, is put before the password, and
      // the MD5 hex digest is sent in place of the password.
      string passHash = MD5Hash(salt + password);
      CLIResponse cliResp = ProcessRequest(new CLIApop(login, passHash));
      if (cliResp == null)
      {
        isConnected = false;
        return true;
      }
      else if (cliResp.GetCode() != CODE_OK)
      {
        errorText = cliResp.GetText();
        errorCode = cliResp.GetCode();
        return true;
      }
      return false;
    }

    private bool Inline()
    {
      // INLINE must succeed after login; the constructor and Reconnect both treat its failure as a
      // failed session.
      CLIResponse cliResp = ProcessRequest(new CLIInline());
      if (cliResp == null)
      {
        isConnected = false;
        return true;
      }
      else if (cliResp.GetCode() != CODE_OK)
      {
        errorText = cliResp.GetText();
        errorCode = cliResp.GetCode();
        return true;
      }
      return false;
    }

    public bool Noop()
    {
      CLIResponse cliResp = ProcessRequest(new CLINoop());
      if (cliResp == null)
      {
        isConnected = false;
        return true;
      }
      else if (cliResp.GetCode() != CODE_OK)
      {
        errorText = cliResp.GetText();
        errorCode = cliResp.GetCode();
        return true;
      }
      return false;
    }

    public void Logout()
    {
      // QUIT is sent first; clearing isActive then lets the keep-alive loop end, so Join returns
      // after at most its current one-second sleep.
      ProcessRequest(new CLIQuit());
      isActive = false;
      kaThread.Join();
      if (socket.IsConnected())
        socket.Close();
      isConnected = false;
    }

    // Other CGP require methods

    public string Route(string address)
    {
      // Returns the host part of a CODE_DATA reply parsed as (module,host,address), or an empty
      // string on failure; a module other than LOCAL counts as failure with CODE_INTERNAL. For the
      // reply 201 (LOCAL,h,a) the result is h.
      CLIResponse cliResp = ProcessRequest(new CLIRoute(address));
      if (cliResp == null)
      {
        isConnected = false;
        return "";
      }
      else if (cliResp.GetCode() != CODE_DATA)
      {
        errorText = cliResp.GetText();
        errorCode = cliResp.GetCode();
        return "";
      }
      CLIRouting cliRoute = new CLIRouting(cliResp.ToString());
      if (cliRoute.GetModule() != "LOCAL")
      {
        errorText = "local address not found";
        errorCode = CODE_INTERNAL;
        return "";
      }
      return cliRoute.GetHost();
    }

    public string RunScript(string accountName, string programName, Dictionary<string, string> param)
    {
      // Returns the text after the code of a CODE_DATA reply, or an empty string on failure.
      CLIResponse cliResp = ProcessRequest(new CLIRunScript(accountName, programName, param));
      if (cliResp == null)
      {
        isConnected = false;
        return "";
      }
      else if (cliResp.GetCode() != CODE_DATA)
      {
        errorText = cliResp.GetText();
        errorCode = cliResp.GetCode();
        return "";
      }
      return cliResp.GetText();
    }

    public List<string> GetAliases(string accountName)
    {
      // Returns null on failure, otherwise the names from a reply such as 201 (a,b).
      CLIResponse cliResp = ProcessRequest(new CLIGetAccountAliases(accountName));
      if (cliResp == null)
      {
        isConnected = false;
        return null;
      }
      else if (cliResp.GetCode() != CODE_DATA)
      {
        errorText = cliResp.GetText();
        errorCode = cliResp.GetCode();
        return null;
      }
      CLIAliases cliAliases = new CLIAliases(cliResp.ToString());
      return cliAliases.GetAliases();
    }

    // Other public methods

    public string GetErrorText()
    {
      return errorText;
    }

    public int GetErrorCode()
    {
      return errorCode;
    }

    public bool IsConnected()
    {
      return isConnected;
    }

    private void ThrowException(string errorText)
    {
      // The message is carried in Data["ErrorText"] with a "CLI: " prefix, not in the exception's
      // Message.
      Exception ex = new Exception();
      ex.Data.Add("ErrorText", "CLI: " + errorText);
      throw ex;
    }

    public static string MD5Hash(string str)
    {
      // Produces the 32-character lowercase hex digest of the UTF-8 bytes, as APOP needs.
      MD5 md5 = System.Security.Cryptography.MD5.Create();
      byte[] data = md5.ComputeHash(Encoding.UTF8.GetBytes(str));
      StringBuilder builder = new StringBuilder();
      for (int i = 0; i < data.Length; i++)
      {
        builder.Append(data[i].ToString("x2"));
      }
      return builder.ToString();
    }

    // Main code

    private int pingTimeout = 60;

    /// <summary>
    /// Throws through ThrowException when parameters are missing, no address connects, the greeting
    /// is missing or not CODE_OK, or login or INLINE fails; after a connection the socket is closed
    /// before each throw. _ssl selects TLS on the socket, while _secure selects APOP.
    /// </summary>
    public CLI(Log _log, string _login, string _password, string[] _address, int _port = 106, bool _secure = false, bool _ssl = false, string _domain = null)
    {
      log = _log;
      mutex = new Mutex();
      login = _login;
      password = _password;
      address = _address;
      port = _port;
      ssl = _ssl;
      secure = _secure;
      domain = _domain;
      isConnected = false;

      if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password) || address.Length == 0)
        ThrowException("Connection parameters are missing");

      // Addresses are tried in order and the first connected socket wins. With no domain each
      // address is also its own TLS server name and domain is reset afterwards, so for {"a","b"}
      // the sockets are (a,a) and then (b,b).
      foreach (string str in address)
      {
        if (domain == null)
          domain = str;
        socket = new Socket(domain, str, port, ssl);
        if (domain == str)
          domain = null;
        if (socket.IsConnected()) break;
      }

      if (!socket.IsConnected())
        ThrowException("Connection error: " + socket.GetErrorText());

      string serverResp = socket.ReadLine();
      if (serverResp == null)
      {
        socket.Close();
        ThrowException("Read socket error: " + socket.GetErrorText());
      }
      log.Write(4, "CLI login prompt: " + serverResp);
      CLILoginPrompt cliLoginPrompt = new CLILoginPrompt(serverResp);
      if (cliLoginPrompt.GetCode() != CODE_OK)
      {
        socket.Close();
        ThrowException("CGPro login prompt error: " + cliLoginPrompt.ToString());
      }

      // APOP needs a salt in the greeting; without one the constructor fails and does not fall
      // back to USER/PASS.
      if (secure)
      {
        if (string.IsNullOrEmpty(cliLoginPrompt.GetSalt()))
        {
          socket.Close();
          ThrowException("CGPro APOP method is not provided");
        }
        else
        {
          if (Apop(login, password, cliLoginPrompt.GetSalt()))
          {
            socket.Close();
            ThrowException(errorText);
          }
        }

      }
      else
      {
        if (Login(login, password))
        {
          socket.Close();
          ThrowException(errorText);
        }
      }
      if (Inline())
      {
        socket.Close();
        ThrowException(errorText);
      }

      isActive = true;
      isConnected = true;
      // Starting lastAccess now means the first NOOP is due pingTimeout seconds after login.
      lastAccess = GetTime();
      kaThread = new Thread(KeepAliveThread);
      kaThread.Start();
    }

    /// <summary>
    /// Repeats the constructor's connect, greeting, login and INLINE steps every five seconds until
    /// one pass succeeds or Logout clears isActive; unlike the constructor it never throws.
    /// </summary>
    private void Reconnect()
    {
      while (!isConnected && isActive)
      {
        foreach (string str in address)
        {
          if (domain == null)
            domain = str;
          socket = new Socket(domain, str, port, ssl);
          if (domain == str)
            domain = null;
          if (socket.IsConnected()) break;
        }
        if (!socket.IsConnected())
        {
          Thread.Sleep(5000);
          continue;
        }
        string serverResp = socket.ReadLine();
        if (serverResp == null)
        {
          socket.Close();
          Thread.Sleep(5000);
          continue;
        }
        CLILoginPrompt cliLoginPrompt = new CLILoginPrompt(serverResp);
        if (cliLoginPrompt.GetCode() != CODE_OK)
        {
          socket.Close();
          Thread.Sleep(5000);
          continue;
        }
        if (secure ? Apop(login, password, cliLoginPrompt.GetSalt()) : Login(login, password))
        {
          socket.Close();
          Thread.Sleep(5000);
          continue;
        }
        else if (Inline())
        {
          socket.Close();
          Thread.Sleep(5000);
          continue;
        }
        isConnected = true;
      }
    }

    /// <summary>
    /// Runs until Logout. Once a second it reconnects if needed, and when pingTimeout (60) seconds
    /// pass with no exchange it sends NOOP; a failed NOOP forces a reconnect. With lastAccess at
    /// t=100, the NOOP goes out at about t=160.
    /// </summary>
    private void KeepAliveThread()
    {
      while (isActive)
      {
        if (!isConnected)
          Reconnect();
        if (GetTime() - lastAccess < pingTimeout)
        {
          Thread.Sleep(1000);
          continue;
        }

        if (Noop())
        {
          isConnected = false;
          Reconnect();
        }
        // Reset after the NOOP or reconnect so the next ping waits another full timeout.
        lastAccess = GetTime();
        Thread.Sleep(1000);
      }
    }

  }

}
