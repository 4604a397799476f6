/*
 * Tests of the CLI client for the mail server, run against stubs/cgpro.py through Cgp, or against
 * a bare TcpListener that plays a misbehaving server. They cover plain and APOP login, TLS
 * certificate checks, fallback between addresses, TaskQueue's retries and reconnects, and decoding
 * of UTF-8 split across reads. Each Cgp keeps its state in state.json, which the tests read back
 * to see what a request did.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CGP;
using Xunit;

namespace ADSync_CGP.Tests
{
    public class CGPTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test logs to its own temporary
        /// directory.
        /// </summary>
        private Log log = Stubs.Log();

        private CLI Login(Cgp cgp, string password = "pw", bool secure = false)
        {
            return new CLI(log, "postmaster", password, new[] { "127.0.0.1" }, cgp.Port, secure);
        }

        private static string Error(Action action)
        {
            // The server's error text travels in the exception's Data under ErrorText, not in its
            // message, and ThrowsAny accepts any exception type.
            return (string)Assert.ThrowsAny<Exception>(action).Data["ErrorText"];
        }

        private static Dictionary<string, string> RealName(string name)
        {
            return new Dictionary<string, string> { { "RealName", name } };
        }

        private TaskQueue Queue(Cgp cgp, CLI cli)
        {
            // Configure must come first because new Config() reads the appSettings it saves.
            Service.Configure(cgp, "CN=Users,DC=example,DC=test", Stubs.TempDir());
            return new TaskQueue(cli, log, new Config());
        }

        [Fact]
        public void TaskQueueFallsBackBetweenCreateAndUpdate()
        {
            using (Cgp cgp = new Cgp())
            {
                CLI cli = Login(cgp);
                TaskQueue queue = Queue(cgp, cli);

                // Each task is sent as the wrong one of its pair: update of a missing account,
                // create of an existing one, set of a missing group, create of an existing one.
                // Each WaitFor label names the error the queue gets and the command it must retry
                // with.
                queue.AddTask(new CLIUpdateAccountSettings("a@example.test", RealName("A")));
                Stubs.WaitFor(() => cgp.Account("a@example.test") != null, "513 -> CREATEACCOUNT");
                queue.AddTask(new CLICreateAccount("a@example.test", RealName("B")));
                Stubs.WaitFor(() => (string)cgp.Account("a@example.test")["settings"]["RealName"] == "B", "520 -> UPDATEACCOUNTSETTINGS");
                queue.AddTask(new CLISetGroup("g@example.test", RealName("G"), new[] { "a" }));
                Stubs.WaitFor(() => cgp.State["groups"]["g@example.test"] != null, "552 -> CREATEGROUP");
                queue.AddTask(new CLICreateGroup("g@example.test", RealName("G"), new[] { "a", "b" }));
                Stubs.WaitFor(() => cgp.State["groups"]["g@example.test"]["members"].ToString().Contains("b"), "523 -> SETGROUP");

                queue.Dispose();
                cli.Logout();
            }
        }

        [Fact]
        public void SecureLoginUsesAPOPWithThePromptsSalt()
        {
            using (Cgp cgp = new Cgp())
            {
                Login(cgp, "pw", true).Logout();
                // With secure login a wrong password gives the server's refusal, prefixed with
                // CLI:.
                Assert.Equal("CLI: Incorrect password or account name", Error(() => Login(cgp, "wrong", true)));
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The fake server sends only this greeting, with no salt for APOP, so a secure login
            // must fail; 15 is the byte length of the greeting with its CRLF.
            listener.AcceptTcpClientAsync().ContinueWith(client => client.Result.GetStream().Write(Encoding.ASCII.GetBytes("200 CLI ready\r\n"), 0, 15));
            Assert.Equal("CLI: CGPro APOP method is not provided", Error(() => new CLI(log, "postmaster", "pw", new[] { "127.0.0.1" }, ((IPEndPoint)listener.LocalEndpoint).Port, true)));
            listener.Stop();
        }

        [Fact]
        public void SslAcceptsOnlyATrustedCertificateForTheDomain()
        {
            string dir = Stubs.TempDir();
            // This is a self-signed certificate for cgp.test, valid for one day; until it is
            // trusted the login must fail with a certificate error.
            Stubs.Run("openssl", string.Format("req -x509 -newkey rsa:2048 -nodes -keyout {0}/key.pem -out {0}/cert.pem -days 1 -subj /CN=cgp.test -addext subjectAltName=DNS:cgp.test", dir));
            using (Cgp cgp = new Cgp(string.Format("--cert {0}/cert.pem --key {0}/key.pem", dir)))
            {
                Func<CLI> login = () => new CLI(log, "postmaster", "pw", new[] { "127.0.0.1" }, cgp.Port, false, true, "cgp.test");
                Assert.Contains("Certificate error", Error(() => login()));

                // Trusted for this test only: Mono's TLS looks up the user's trusted roots by subject hash
                string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
                Directory.CreateDirectory(trust);
                // The name is the certificate's subject hash plus .0; the true argument below
                // overwrites a copy left behind by an earlier run.
                string root = Path.Combine(trust, Stubs.Run("openssl", "x509 -noout -subject_hash -in " + dir + "/cert.pem").Trim() + ".0");
                File.Copy(dir + "/cert.pem", root, true);
                try
                {
                    login().Logout();
                }
                finally
                {
                    // The trust is removed even when the login fails, so it doesn't carry over to
                    // other tests.
                    File.Delete(root);
                }
            }
        }

        [Fact]
        public void TheFirstAddressThatAcceptsIsUsed()
        {
            using (Cgp cgp = new Cgp())
            {
                new CLI(log, "postmaster", "pw", new[] { "127.0.0.3", "127.0.0.1" }, cgp.Port).Logout();
                Assert.StartsWith("CLI: Connection error", Error(() => new CLI(log, "postmaster", "pw", new[] { "127.0.0.3" }, cgp.Port)));
            }
        }

        [Fact]
        public async Task ATaskQueuedWhileCGPIsAwayIsSentAfterTheSecureReconnectAndAStopThenEnds()
        {
            string logDir = Stubs.TempDir();
            using (Cgp cgp = new Cgp())
            {
                CLI cli = new CLI(Stubs.Log(logDir), "postmaster", "pw", new[] { "127.0.0.1" }, cgp.Port, true);
                TaskQueue queue = Queue(cgp, cli);

                // With the stub killed the task can't be sent; the queue must keep it until Start
                // runs the stub again on the same port and state directory.
                cgp.Dispose();
                queue.AddTask(new CLIUpdateAccountSettings("a@example.test", RealName("A")));
                Stubs.WaitFor(() => !cli.IsConnected(), "the lost connection");
                cgp.Start();
                Stubs.WaitFor(() => cgp.Account("a@example.test") != null, "the task after the reconnect");
                // Two APOP requests are the first login and the reconnect, and no USER request
                // shows that neither fell back to plain login.
                Assert.Equal(2, Regex.Matches(Stubs.ReadLog(logDir), "CLI request: APOP").Count);
                Assert.DoesNotContain("CLI request: USER", Stubs.ReadLog(logDir));

                cgp.Dispose();
                queue.AddTask(new CLIUpdateAccountSettings("a@example.test", RealName("B")));
                Stubs.WaitFor(() => !cli.IsConnected(), "the lost connection");
                // This time the stub stays down, and stopping must still finish: WhenAny returns
                // the delay after 30 seconds, and then Assert.Same fails.
                Task stop = Task.Run(() => { queue.Dispose(); cli.Logout(); });
                Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(30))));
                await stop;
            }
        }

        [Fact]
        public void ReadLineDecodesACharacterSplitAcrossReads()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            byte[] line = Encoding.UTF8.GetBytes("200 Müller\r\n");
            listener.AcceptTcpClientAsync().ContinueWith(client =>
            {
                client.Result.GetStream().Write(line, 0, 6); // ends inside the two bytes of ü
                Thread.Sleep(200);
                client.Result.GetStream().Write(line, 6, line.Length - 6);
            });
            // ReadLine must hold the first byte of ü until its second byte arrives, or the name
            // would not decode to Müller.
            Assert.Equal("200 Müller", new CGP.Socket("localhost", "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port).ReadLine());
            listener.Stop();
        }

        [Fact]
        public void RouteAliasesAndRunScriptAnswerFromCGP()
        {
            using (Cgp cgp = new Cgp())
            {
                CLI cli = Login(cgp);
                cli.ProcessRequest(new CLICreateAccount("a@example.test", RealName("A")));
                cli.ProcessRequest(new CLISetAccountAliases("a@example.test", new[] { "al1", "al2" }));

                Assert.Equal("a@example.test", cli.Route("al1"));
                // An address the server can't route gives an empty string, and the reason is left
                // for GetErrorText.
                Assert.Equal("", cli.Route("z@elsewhere.test"));
                Assert.Equal("local address not found", cli.GetErrorText());
                Assert.Equal(new[] { "al1", "al2" }, cli.GetAliases("a@example.test"));
                // The script is cat, so its output is the parameter dictionary exactly as cgpro.py
                // hands it to the script.
                Assert.Equal("{\"k\": \"v\"}", cli.RunScript("postmaster", Stubs.Script(cgp.Dir, "echo", "cat"), new Dictionary<string, string> { { "k", "v" } }));
                cli.Logout();
            }
        }
    }
}
