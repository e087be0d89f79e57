/*
 * End-to-end tests of a scheduled connection talking to a host started by Connections.StartHost.
 * Each test schedules a connection against that host and waits for log lines or for the host's
 * printed GET and POST lines. They cover a repeat that carries the host's state, an empty request
 * with a try-again delay, a connection resumed after a pause, a processing error posted back, a
 * post that fails once the host stops, a host answering 500, and a request that is not XML. A
 * final check disposes one RASDKWrapper while another is in use.
 */
using System.Threading.Tasks;
using Pelvetro.WebConnector.Infrastructure;
using Xunit;

namespace Pelvetro.WebConnector.Tests
{
    // Each class is a collection of its own, so that the connections, whose timers wait whole
    // minutes, run side by side.
    public class CommunicationRepeatTests
    {
        [Fact]
        public async Task RequestIsRunAndAnsweredAndTheRepeatCarriesTheHostState()
        {
            // Two request files are given. The second is only asked for after the post of the
            // first response requests a repeat, and requestID 7 is looked for on the echoed
            // response.
            string first = DataFolder.File("first.xml", "<?xml version=\"1.0\"?><?qbxml version=\"13.0\"?><QBXML><QBXMLMsgsRq onError=\"stopOnError\"><CustomerQueryRq requestID=\"7\"/></QBXMLMsgsRq></QBXML>");
            string second = DataFolder.File("second.xml", "<?xml version=\"1.0\"?><?qbxml version=\"13.0\"?><QBXML><QBXMLMsgsRq onError=\"stopOnError\"><ItemQueryRq/></QBXMLMsgsRq></QBXML>");
            var output = new HostOutput();
            using (Connections.StartHost(0, new[] { first, second }, output, out string prefix))
            using (Connections.Schedule("repeat", prefix, Connections.CompanyFile, 2))
            {
                // The first communication waits for the connection's timer, so this is the long
                // wait. The later waits only look for output that follows it.
                Assert.NotNull(await Log.WaitFor("repeat", "Response posted to host; repeat communication requested", 180));
                // The repeat GET carries, as its state, the file name of the next request, which
                // the host put into its answer to the post. This shows that the state handed out
                // by the host is sent back on the repeat.
                Assert.True(await output.WaitFor("GET id=provider-repeat state=" + System.IO.Path.GetFileName(second) + " user=user-repeat", 20));
                Assert.True(await output.WaitFor("<ItemQueryRs statusCode=\"0\"", 20));

                string printed = output.ToString();
                // The first GET comes before any state exists, so its state is printed empty.
                Assert.Contains("GET id=provider-repeat state= user=user-repeat", printed);
                // A successful response is posted with an empty errorCode and errorMsg.
                Assert.Contains("POST connectorId=provider-repeat errorCode= errorMsg= qbXMLResponse=", printed);
                Assert.Contains("<CustomerQueryRs requestID=\"7\" statusCode=\"0\"", printed);
            }
        }
    }

    public class CommunicationTryAgainTests
    {
        [Fact]
        public async Task EmptyRequestWithTryAgainIsLogged()
        {
            var output = new HostOutput();
            // With no request files and a try-again of 5, the host answers the first GET with an
            // empty request and a tryAgainIn of 5, which the connection logs.
            using (Connections.StartHost(5, new string[0], output, out string prefix))
            using (Connections.Schedule("later", prefix, Connections.CompanyFile, 1))
            {
                Assert.NotNull(await Log.WaitFor("later", "Communication initiated: host has requested retry in 5 minutes", 120));
            }
        }
    }

    public class CommunicationResumedTests
    {
        [Fact]
        public async Task ConnectionScheduledWhilePausedCommunicatesOnceResumed()
        {
            var output = new HostOutput();
            using (Connections.StartHost(5, new string[0], output, out string prefix))
            using (var item = new ConnectionItem(false))
            {
                // as the Admin schedules a paused connection, then resumes it after an edit
                item.Name = "resumed";
                item.ScheduleMinutes = 1;
                item.RequestURI = prefix;
                item.DataFilePath = Connections.CompanyFile;
                item.IsActive = true;
                // Stopping the timer with false and then resetting it mirrors the Admin's pause
                // and resume. The test passes only if the reset connection still communicates.
                item.StopConnectionTimer(false);
                item.ResetConnectionTimer();
                Assert.NotNull(await Log.WaitFor("resumed", "host has requested retry in 5 minutes", 120));
            }
        }
    }

    public class CommunicationMissingFileTests
    {
        [Fact]
        public async Task ProcessingErrorIsPostedAsErrorCodeAndMessage()
        {
            string request = DataFolder.File("rq.xml", "<?xml version=\"1.0\"?><QBXML><QBXMLMsgsRq onError=\"stopOnError\"><CompanyQueryRq/></QBXMLMsgsRq></QBXML>");
            var output = new HostOutput();
            // The company file does not exist, so the session cannot begin. The stub's error code
            // 0x80040408 and its message are posted in place of a response, with qbXMLResponse
            // left empty.
            using (Connections.StartHost(0, new[] { request }, output, out string prefix))
            using (Connections.Schedule("nofile", prefix, DataFolder.Root + "/missing.qbw", 1))
            {
                Assert.True(await output.WaitFor("POST connectorId=provider-nofile errorCode=0x80040408 errorMsg=Could not open the company file", 120));
                // The message ends with the file path and a period, followed by the empty response
                // field. TrimEnd removes the newline that WriteLine added.
                Assert.EndsWith("missing.qbw. qbXMLResponse=", output.ToString().TrimEnd());
            }
        }
    }

    public class CommunicationRefusedPostTests
    {
        [Fact]
        public async Task FailedPostIsRetriedAndDroppedAfterThreeTries()
        {
            string request = DataFolder.File("rq.xml", "<?xml version=\"1.0\"?><QBXML><QBXMLMsgsRq onError=\"stopOnError\"><CompanyQueryRq/></QBXMLMsgsRq></QBXML>");
            var output = new HostOutput();
            // The host is not in a using block, because the test disposes it partway through to
            // refuse the post.
            var host = Connections.StartHost(0, new[] { request }, output, out string prefix);
            using (Connections.Schedule("refused", prefix, Connections.CompanyFile, 1))
            {
                // Once the request has been received, the only remaining call to the host is the
                // post, so stopping the host now makes exactly that call fail.
                Assert.NotNull(await Log.WaitFor("refused", "XML received for processing", 120));
                // the host goes away between handing out the request and the post of its response
                host.Dispose();
                Assert.NotNull(await Log.WaitFor("refused", "Failed to post response to host; retry initiated", 30));
                Assert.NotNull(await Log.WaitFor("refused", "Failed to post response to host 3 times; attempt cancelled", 30));
            }
        }
    }

    public class CommunicationHostErrorTests
    {
        [Fact]
        public async Task HostErrorIsLogged()
        {
            var output = new HostOutput();
            // This test never creates the request file, so the host's read of it fails and its
            // catch answers with status 500.
            using (Connections.StartHost(0, new[] { DataFolder.Root + "/unreadable.xml" }, output, out string prefix))
            using (Connections.Schedule("hosterror", prefix, Connections.CompanyFile, 1))
            {
                Assert.NotNull(await Log.WaitFor("hosterror", "Failed to initiate communication: status code 500", 120));
            }
        }
    }

    public class CommunicationNotQbxmlTests
    {
        [Fact]
        public async Task RequestThatIsNotQbxmlIsLogged()
        {
            // Plain text that is not XML, served as the request.
            string request = DataFolder.File("rq.txt", "SELECT * FROM customers");
            var output = new HostOutput();
            using (Connections.StartHost(0, new[] { request }, output, out string prefix))
            using (Connections.Schedule("notxml", prefix, Connections.CompanyFile, 1))
            {
                Assert.NotNull(await Log.WaitFor("notxml", "unrecognised format provided by host", 120));
            }
        }
    }

    public class RASDKWrapperTests
    {
        [Fact]
        public void DisposingOneWrapperLeavesAnotherWorking()
        {
            // A second wrapper is created and disposed while the first is still open, and the
            // first wrapper's calls afterwards must not throw.
            using (var first = new RASDKWrapper())
            {
                new RASDKWrapper().Dispose();

                // the calls that take no SDK enumeration, which the tests cannot name
                first.SetPreferences();
                first.EndSession("");
                first.CloseConnection();
            }
        }
    }
}
