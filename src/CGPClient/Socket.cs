/*
 * Wraps one TCP connection, optionally over TLS, for the line-based CLI protocol. The constructor
 * connects and, in secure mode, checks the server certificate; a failure leaves IsConnected false
 * with the reason in GetErrorText, and nothing is thrown. SendMessage writes one UTF-8 line and
 * ReadLine reads until a line feed; either one closes the connection on an I/O error. SendMessage
 * returns true on failure, and ReadLine returns null on a read error.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Text;

namespace CGP
{

  public class Socket
  {
    private TcpClient client;
    private SslStream sslStream;
    private NetworkStream stream;
    private string machineName;
    private string serverName;
    private int port;
    private bool isConnected;
    private bool secure;
    private string errorText;

    public string GetErrorText()
    {
      return errorText;
    }

    public bool IsConnected()
    {
      return isConnected;
    }

    /// <summary>
    /// Accepts the certificate only when the platform reports no policy errors; otherwise the
    /// errors go into errorText, and the authentication failure message is appended to them.
    /// </summary>
    private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      if (sslPolicyErrors == SslPolicyErrors.None)
        return true;
      else
      {
        errorText = "Certificate error: " + sslPolicyErrors;
        return false;
      }
    }

    /// <summary>
    /// _serverName is the name checked against the certificate; _machineName is the host actually
    /// dialed.
    /// </summary>
    public Socket(string _serverName, string _machineName, int _port, bool _secure = false)
    {
      isConnected = false;
      machineName = _machineName;
      serverName = _serverName;
      port = _port;
      secure = _secure;
      try
      {
        client = new TcpClient(machineName, port);
      }
      catch (SocketException e)
      {
        errorText = e.Message;
        return;
      }
      if (secure)
      {
        sslStream = new SslStream(client.GetStream(), false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);
        try
        {
          sslStream.AuthenticateAsClient(serverName);
        }
        catch (AuthenticationException e)
        {
          errorText = (errorText == null ? "" : errorText + "\n") + e.Message;
          if (e.InnerException != null)
          {
            errorText += "\nInner exception: " + e.InnerException.Message;
          }
          sslStream.Close();
          client.Close();
          return;
        }
        // Five-second read and write timeouts are set only on TLS streams.
        sslStream.ReadTimeout = 5000;
        sslStream.WriteTimeout = 5000;
      }
      else
      {
        stream = client.GetStream();
      }
      isConnected = true;
    }

    public void Close()
    {
      isConnected = false;
      if (secure)
        sslStream.Close();
      else
        stream.Close();
      client.Close();
    }

    public bool SendMessage(string msg)
    {
      if (!isConnected) return true;
      // Line feeds inside the message become spaces, so one request is sent as one line.
      Byte[] send = Encoding.UTF8.GetBytes(msg.Replace('\n', ' ') + "\n");
      // Send to socket
      try
      {
        if (secure)
        {
          sslStream.Write(send);
          sslStream.Flush();
        }
        else
        {
          stream.Write(send, 0, send.Length);
          stream.Flush();
        }
      }
      catch (System.IO.IOException e)
      {
        errorText = e.Message;
        Close();
        return true;
      }
      catch (ObjectDisposedException e)
      {
        errorText = e.Message;
        Close();
        return true;
      }
      return false;
    }

    public string ReadLine()
    {
      Byte[] buf = new Byte[2048];
      StringBuilder line = new StringBuilder();
      int length = -1;
      // One decoder is kept across reads, so a UTF-8 character split between two chunks still
      // decodes.
      Decoder utf8decoder = Encoding.UTF8.GetDecoder();
      // Receive from socket
      // data could be of any length
      // - read until LF found
      do
      {
        try
        {
          if (secure)
            length = sslStream.Read(buf, 0, buf.Length);
          else
            length = stream.Read(buf, 0, buf.Length);
        }
        catch (System.IO.IOException e)
        {
          errorText = e.Message;
          Close();
          return null;
        }
        catch (ObjectDisposedException e)
        {
          errorText = e.Message;
          Close();
          return null;
        }
        // Decode received data
        Char[] chars = new Char[utf8decoder.GetCharCount(buf, 0, length)];
        utf8decoder.GetChars(buf, 0, length, chars, 0);
        // Store received data
        line.Append(chars);
        // Stops at the first chunk that holds a line feed, or when a read returns 0 bytes because
        // the peer closed; in that case the text so far, possibly empty, is returned. Trim removes
        // the trailing CR/LF.
        if (line.ToString().IndexOf("\n") != -1)
          break;
      } while (length != 0);

      return line.ToString().Trim();
    }

  }

}
