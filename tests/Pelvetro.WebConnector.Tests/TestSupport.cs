/*
 * Shared fixtures for the connector tests. DataFolder sends local application data to a new temp
 * root for each run, and its static constructor runs before any of its members is used. Log
 * subscribes once to WCEventLog, and Log and HostOutput then poll every 200 ms for an event or
 * printed text until a deadline. Connections uses DataFolder to make a company file, starts a
 * HostStandIn.Host on a free loopback port, and builds a scheduled ConnectionItem after making
 * sure the shared Processors exist.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading.Tasks;
using Pelvetro.WebConnector.Infrastructure;

namespace Pelvetro.WebConnector.Tests
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME under Mono) at a folder of the test run, so no
    /// test touches the user's own Pelvetro folder.
    /// </summary>
    public static class DataFolder
    {
        /// <summary>
        /// A new GUID is used on each run, so repeated runs never share a root.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "pelvetro-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs before the first use of Root, Clean or File, so the root exists and XDG_DATA_HOME
        /// is set before anything is written there.
        /// </summary>
        static DataFolder()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        }

        /// <summary>
        /// The Pelvetro folder, emptied.
        /// </summary>
        public static string Clean()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.WCFolderName);
            // The folder is deleted and then created again, so each caller starts with an empty
            // folder whatever earlier tests left in it.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string File(string name, string text)
        {
            // The GUID prefix stops two calls with the same name from overwriting each other, so
            // "company.qbw" becomes a 32-hex-digit prefix, a dash, then "company.qbw".
            string path = Path.Combine(Root, Guid.NewGuid().ToString("N") + "-" + name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }
    }

    /// <summary>
    /// One request processor and one response processor for all connections, as the Admin has.
    /// </summary>
    public static class Processors
    {
        /// <summary>
        /// Static readonly fields, so both processors are built once, together, the first time
        /// Processors is touched.
        /// </summary>
        public static readonly RequestProcessor Request = new RequestProcessor(false);

        public static readonly ResponseProcessor Response = new ResponseProcessor(false);
    }

    /// <summary>
    /// Every event that WCEventLog raises during the run.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// A ConcurrentQueue is used because the handler can enqueue on other threads while WaitFor
        /// enumerates it, and enumeration works over a snapshot.
        /// </summary>
        private static readonly ConcurrentQueue<EventLogItem> Events = new ConcurrentQueue<EventLogItem>();

        static Log()
        {
            // Only events raised after Log is first used are captured, and the queue is never
            // cleared.
            WCEventLog.EventLogged += (sender, e) => Events.Enqueue(e.EventItem);
        }

        public static async Task<EventLogItem> WaitFor(string source, string message, int seconds)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(200))
            {
                // A matching event logged earlier in the run also counts, because the queue keeps
                // everything. On timeout the method returns null.
                var found = Events.FirstOrDefault(e => e.Source == source && e.Message.Contains(message));
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Collects the lines that a host stand-in prints.
    /// </summary>
    public class HostOutput : StringWriter
    {
        public async Task<bool> WaitFor(string text, int seconds)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(200))
            {
                // Searches all text written so far, so text printed before the call also matches.
                if (this.ToString().Contains(text))
                {
                    return true;
                }
            }

            return false;
        }

        public override string ToString()
        {
            // Locks on this instance, so reads are serialized with any code that locks the same
            // writer.
            lock (this)
            {
                return base.ToString();
            }
        }
    }

    public static class Connections
    {
        /// <summary>
        /// Calling DataFolder.File here runs DataFolder's static constructor as soon as Connections
        /// is first used.
        /// </summary>
        public static readonly string CompanyFile = DataFolder.File("company.qbw", "company");

        /// <summary>
        /// A host stand-in on a free loopback port.
        /// </summary>
        public static HostStandIn.Host StartHost(int tryAgainIn, string[] requestFiles, HostOutput output, out string prefix)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/wc/";
            probe.Stop();
            var host = new HostStandIn.Host(prefix, tryAgainIn, requestFiles, output);
            host.Start();
            return host;
        }

        /// <summary>
        /// A scheduled connection, made as MainWindowViewModel makes one, with the shared processors
        /// running.
        /// </summary>
        public static ConnectionItem Schedule(string name, string requestUri, string dataFilePath, int minutes)
        {
            // The read is discarded. It only forces Processors to build both shared processors
            // before the connection is made.
            _ = Processors.Request;
            var password = new SecureString();
            foreach (char c in "secret")
            {
                password.AppendChar(c);
            }

            var item = new ConnectionItem(false);
            item.Name = name;
            item.ScheduleMinutes = minutes;
            item.IsActive = true;
            item.ProviderId = "provider-" + name;
            item.UserName = "user-" + name;
            item.Password = password;
            item.DataFilePath = dataFilePath;
            item.RequestURI = requestUri;
            // Called last, after every property such as ScheduleMinutes and IsActive has been set.
            item.SetConnectionTimer();
            return item;
        }
    }
}
