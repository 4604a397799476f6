/*
 * Tests of the service's start and stop against the CGP stub, checking both the service's own log
 * and the event log files that MONO_EVENTLOG_TYPE sends to a temporary directory.
 */
using Xunit;

namespace ADSync_CGP.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartLogsInToCGPAndStopLogsOut()
        {
            using (Cgp cgp = new Cgp())
            {
                Service service = Service.Start(cgp, "CN=Users,DC=example,DC=test");
                Assert.Contains("Service started, version 1.2.6", service.Log);
                Assert.Contains("CLI response: 200 login OK", service.Log);
                Assert.Contains("Registering search request: CN=Users,DC=example,DC=test", service.Log);

                service.Dispose();
                Assert.Contains("CLI request: QUIT", service.Log);
                Assert.Contains("Service stopped", service.Log);
                Assert.Contains("ADSync-CGP started", Service.EventLog);
                Assert.Contains("ADSync-CGP stopped", Service.EventLog);
            }
        }

        [Fact]
        public void MissingCGPPasswordStopsTheService()
        {
            using (Cgp cgp = new Cgp())
            using (Service service = Service.Start(cgp, "CN=Users,DC=example,DC=test", "CGProPassword="))
            {
                // The empty value removes CGProPassword, so the settings check stops the service
                // and nothing reaches its own log.
                Assert.Contains("Config: CGPro settings are missing", Service.EventLog);
                Assert.Contains("ADSync-CGP stopped", Service.EventLog);
                Assert.Empty(service.Log);
            }
        }
    }
}
