/*
 * Helpers shared by the test classes: finding the repository root, running external programs,
 * changing AD with ldapmodify, building LDIF, temporary directories, free ports and polling
 * against a deadline. Cgp runs stubs/cgpro.py as a separate process on a free port and reads its
 * state.json. Service subclasses the real service, writes the appSettings that Config reads and
 * drives OnStart and OnStop. Parallel test runs are turned off for the assembly because the tests
 * share AD, the app's configuration file and process-wide environment variables.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ADSync_CGP.Tests
{
    /// <summary>
    /// Starts the stand-ins in stubs/ and changes AD as its Administrator
    /// </summary>
    static class Stubs
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Five hex digits of a new GUID go into every name a run creates, so entries left by
        /// earlier runs don't collide with them.
        /// </summary>
        public static readonly string RunId = Guid.NewGuid().ToString("N").Substring(0, 5);
        private static string adPassword;

        private static string FindRoot()
        {
            // The loop walks up from the build output until a directory holds stubs/cgpro.py;
            // TrimEnd is needed because GetDirectoryName of "/a/b/" only drops the slash and gives
            // "/a/b" again.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "cgpro.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static string Run(string file, string arguments, string input = "")
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                // Input is written and closed first so that a program reading stdin to its end,
                // such as ldapmodify, can finish.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Output and error text are joined into one string, used both as the return value
                // and in the exception.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit throws with the command and its output, so a failed ldapmodify or
                // openssl fails the test at once.
                if (process.ExitCode != 0) throw new Exception(file + " " + arguments + ": " + output);
                return output;
            }
        }

        /// <summary>
        /// Applies LDIF changes to AD, started by stubs/samba-ad.sh where it doesn't run yet
        /// </summary>
        public static void Ldap(string ldif)
        {
            // samba-ad.sh runs at most once per test process; its output must hold a line
            // "password: ...", and the rest of that line is used as the Administrator password.
            if (adPassword == null)
                adPassword = Regex.Match(Run("bash", Path.Combine(Root, "stubs", "samba-ad.sh")), "password: (.*)").Groups[1].Value.Trim();
            // -x is a simple bind with this DN and password, and the LDIF goes in on standard
            // input.
            Run("ldapmodify", "-x -H ldap://127.0.0.1 -D CN=Administrator,CN=Users,DC=example,DC=test -w " + adPassword, ldif);
        }

        /// <summary>
        /// Lazy, so the 120-user OU is made at most once per test process however many tests use
        /// it.
        /// </summary>
        private static readonly Lazy<string> bigOU = new Lazy<string>(() => NewOU("big", 120));

        /// <summary>
        /// An OU of 120 users: more than one page of AD's search results
        /// </summary>
        public static string BigOU
        {
            get { return bigOU.Value; }
        }

        public static Log Log(string dir = null)
        {
            // Level 5 keeps lines up to that level, 1 << 20 is 1048576 bytes per file, and 60 is
            // the rotation period.
            return new Log(dir ?? TempDir(), 5, 1 << 20, 60);
        }

        public static string ReadLog(string dir)
        {
            // ReadShared lets the files be read while Log still holds them open for writing.
            return string.Join("", Directory.GetFiles(dir).Select(ReadShared));
        }

        /// <summary>
        /// A new OU of this test run, holding users named name + RunId + i, i from 1 to users, and enabled
        /// </summary>
        public static string NewOU(string name, int users = 0)
        {
            // For name "find" and RunId "ab12c" this gives OU=findab12c,DC=example,DC=test, and
            // with users = 2 the users CN=findab12c1 and CN=findab12c2 in it.
            string dn = "OU=" + name + RunId + ",DC=example,DC=test";
            string ldif = Entry(dn, "organizationalUnit");
            for (int i = 1; i <= users; i++)
                ldif += Entry("CN=" + name + RunId + i + "," + dn, "user", "sAMAccountName: " + name + RunId + i, "employeeType: enabled");
            Ldap(ldif);
            return dn;
        }

        public static string Entry(string dn, string objectClass, params string[] attributes)
        {
            // Each entry ends in a blank line that closes the LDIF record, so several entries can
            // be joined into one string.
            return string.Format("dn: {0}\nchangetype: add\nobjectClass: {1}\n{2}\n\n", dn, objectClass, string.Join("\n", attributes));
        }

        public static string Modify(string dn, string operation, string attribute, string value = null)
        {
            // For example, Modify(dn, "replace", "displayName", "After") gives a replace line, the
            // new value and a lone "-" closing the change; with no value only the attribute is
            // named, and a delete then removes all its values.
            return string.Format("dn: {0}\nchangetype: modify\n{1}: {2}\n{3}-\n\n", dn, operation, attribute, value == null ? "" : attribute + ": " + value + "\n");
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "adsync-cgp-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The OS picks the port, and the listener is stopped before returning so that cgpro.py can
        /// bind it.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls until the condition holds: AD's change notifications take seconds
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 40)
        {
            // The condition is checked before the deadline, every 250 ms, and a TimeoutException
            // names what was awaited.
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > deadline) throw new TimeoutException("Waited in vain for " + what);
                Thread.Sleep(250);
            }
        }

        public static string Script(string dir, string name, string text)
        {
            string path = Path.Combine(dir, name);
            // The shebang makes the file runnable by itself; only the name is returned because
            // cgpro.py gets its scripts directory from --scripts, which Cgp sets to Dir.
            File.WriteAllText(path, "#!/bin/sh\n" + text + "\n");
            Run("chmod", "+x " + path);
            return name;
        }

        public static string ReadShared(string file)
        {
            // FileShare.ReadWrite lets the file be opened while another writer still has it open.
            using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// stubs/cgpro.py on a port of its own, with postmaster/pw
    /// </summary>
    class Cgp : IDisposable
    {
        /// <summary>
        /// These are fixed for the object's lifetime, so a restart through Start binds the same
        /// port and keeps the same state.json.
        /// </summary>
        public readonly int Port = Stubs.FreePort();
        public readonly string Dir = Stubs.TempDir();
        private readonly string options;
        private Process process;

        public Cgp(string _options = "")
        {
            options = _options;
            Start();
        }

        public void Start()
        {
            // The stub is started with password pw, keeps its state and scripts in Dir, and gets
            // extra options such as --cert appended.
            process = Process.Start(new ProcessStartInfo("python3", string.Format("{0}/stubs/cgpro.py --port {1} --password pw --state {2}/state.json --scripts {2} {3}", Stubs.Root, Port, Dir, options)) { UseShellExecute = false });
            // Start returns only once a TCP connect succeeds, so a login can follow at once.
            Stubs.WaitFor(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; } }, "cgpro.py");
        }

        public JObject State
        {
            // It is parsed afresh on each read, so it shows whatever cgpro.py last wrote.
            get { return JObject.Parse(File.ReadAllText(Path.Combine(Dir, "state.json"))); }
        }

        public JToken Account(string name)
        {
            // A missing name gives null from the JObject indexer, which tests use to check that an
            // account is absent.
            return State["accounts"][name];
        }

        public void Dispose()
        {
            // A Cgp can be disposed twice, by the test and then by its using block, and the check
            // skips killing a process that has already exited.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// The service with the test's settings, started and stopped as mono-service does
    /// </summary>
    class Service : global::ADSync_CGP.ADSync_CGP
    {
        /// <summary>
        /// Static because MONO_EVENTLOG_TYPE is process-wide, so all services in a test process
        /// share one event log directory.
        /// </summary>
        public static readonly string EventLogDir = Stubs.TempDir();
        public readonly string LogDir = Stubs.TempDir();

        /// <summary>
        /// settings: "key=value" pairs over the defaults; "key=" removes key
        /// </summary>
        public static Service Start(Cgp cgp, string baseDN, params string[] settings)
        {
            // A local: value makes Mono's EventLog write files under that directory, which the
            // EventLog property reads back.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogDir);
            Service service = new Service();
            Configure(cgp, baseDN, service.LogDir, settings);
            service.OnStart(new string[0]);
            return service;
        }

        /// <summary>
        /// Sets the appSettings that Config reads
        /// </summary>
        public static void Configure(Cgp cgp, string baseDN, string logDir, params string[] settings)
        {
            // The defaults map AD to the Samba server and CGP to the given stub, take account
            // status from employeeType and group status from description, and map displayName to
            // RealName.
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "ADAddress", "127.0.0.1:389" }, { "ADBaseDN", baseDN }, { "ADCGAccountStatus", "employeeType" }, { "ADCGGroupStatus", "description" },
                { "ADCGDefaultDomainName", "example.test" }, { "CGProAddress", "127.0.0.1" }, { "CGProPort", cgp.Port.ToString() },
                { "CGProUsername", "postmaster" }, { "CGProPassword", "pw" }, { "LogDir", logDir }, { "LogLevel", "5" }, { "displayName", "RealName" }
            };
            // The key is the text up to the first =, and the value is all after it, so values may
            // hold =; "CGProPassword=" gives an empty value, which the Where below leaves out,
            // removing the key.
            foreach (string setting in settings)
                values[setting.Split('=')[0]] = setting.Substring(setting.IndexOf('=') + 1);

            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Cleared first so that settings of an earlier test don't stay in the shared
            // configuration file.
            config.AppSettings.Settings.Clear();
            foreach (var pair in values.Where(pair => pair.Value != ""))
                config.AppSettings.Settings.Add(pair.Key, pair.Value);
            config.Save();
            // Mono's RefreshSection does nothing: drop its cached configuration so that Config reads the saved one
            object configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            configSystem.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(configSystem, null);
        }

        public string Log
        {
            get { return Stubs.ReadLog(LogDir); }
        }

        public static new string EventLog
        {
            // Every .log file under the directory, at any depth, is joined into one string.
            get { return string.Join("", Directory.GetFiles(EventLogDir, "*.log", SearchOption.AllDirectories).Select(Stubs.ReadShared)); }
        }

        protected override void Dispose(bool disposing)
        {
            // Stopping here lets tests end the service with a using block.
            if (disposing) OnStop();
            base.Dispose(disposing);
        }
    }
}
