/*
 * Tests of what the Admin saves in its data folder and reads back: the connection list, the log,
 * the application list, a connection's protected password, and events logged through WCEventLog.
 * Most tests start from a cleaned folder. Data is written either through the model classes or
 * value by value with BinaryWriter, and each test then checks what a fresh instance loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using Pelvetro.WebConnector.Admin.Model;
using Pelvetro.WebConnector.Infrastructure;
using Xunit;

namespace Pelvetro.WebConnector.Tests
{
    /// <summary>
    /// The files that the Admin keeps in its data folder; one collection, as they share it.
    /// </summary>
    [Collection("Data folder")]
    public class ModelTests
    {
        /// <summary>
        /// Copies a string into a SecureString for the constructors and the Password property that
        /// take one.
        /// </summary>
        private static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (char c in text)
            {
                secure.AppendChar(c);
            }

            return secure;
        }

        [Fact]
        public void SavedConnectionsAreLoadedAgain()
        {
            string folder = DataFolder.Clean();
            // This connection has a relative request URL, which is one of the cases that should
            // not come back.
            var relative = new EditableConnection("Relative", 15, true, false, "p4", "dave", Secure("z"), "", @"C:\Files\r.qbw");
            relative.RequestUri = new Uri("wc/", UriKind.Relative);
            var saved = new EditableConnections(new List<EditableConnection>
            {
                new EditableConnection("Shop", 15, false, false, "p1", "alice", Secure("pa55"), "http://127.0.0.1:8085/wc/", @"C:\Files\shop.qbw"),
                new EditableConnection("No file", 15, true, false, "p2", "bob", Secure("x"), "http://127.0.0.1:8085/wc/", ""),
                new EditableConnection("No minutes", 0, true, false, "p3", "carol", Secure("y"), "http://127.0.0.1:8085/wc/", @"C:\Files\c.qbw"),
                relative,
                new EditableConnection("No provider", 30, true, false, null, null, null, "http://127.0.0.1:8086/wc/", @"C:\Files\n.qbw"),
            });
            saved.WriteConnectionDataToFile();

            var loaded = new EditableConnections();

            // Of the five saved connections, only Shop and No provider come back. The ones with no
            // company file, 0 minutes or a relative URL are dropped.
            Assert.Equal(new[] { "Shop", "No provider" }, loaded.Select(c => c.Name));
            // A null provider id and a null user come back as empty strings.
            Assert.Equal("", loaded[1].ProviderId);
            Assert.Equal("", loaded[1].UserName);
            var conn = loaded[0];
            Assert.Equal("Shop", conn.Name);
            Assert.Equal(15, conn.ScheduleMinutes);
            Assert.False(conn.IsActive);
            Assert.Equal("p1", conn.ProviderId);
            Assert.Equal("alice", conn.UserName);
            // NetworkCredential is used only to read the SecureString back as plain text.
            Assert.Equal("pa55", new NetworkCredential(string.Empty, conn.SecurePassword).Password);
            Assert.Equal(@"C:\Files\shop.qbw", conn.DataFilePath);
            Assert.Equal(new Uri("http://127.0.0.1:8085/wc/"), conn.RequestUri);

            // a record whose address does not parse is passed over, and the next one still loads
            using (var writer = new BinaryWriter(File.Open(Path.Combine(folder, Constants.WCConfigFileName), FileMode.Create)))
            {
                // The record count comes first, then the same nine values for each record. The two
                // records differ only in their address.
                writer.Write(2);
                foreach (string address in new[] { "http://[bad/", "http://127.0.0.1:8087/wc/" })
                {
                    writer.Write("Shop");
                    writer.Write(15);
                    writer.Write(true);
                    writer.Write(false);
                    writer.Write("p1");
                    writer.Write("alice");
                    writer.Write(0);
                    writer.Write(@"C:\Files\shop.qbw");
                    writer.Write(address);
                }
            }

            // Only the second record loads, so the bad address skipped its own record without
            // stopping the read.
            Assert.Equal(new Uri("http://127.0.0.1:8087/wc/"), Assert.Single(new EditableConnections()).RequestUri);
        }

        [Fact]
        public void SavedLogIsLoadedAgainInOrderWithoutIncompleteLines()
        {
            string folder = DataFolder.Clean();
            new LogData(new List<LogItem>
            {
                new LogItem("Shop", "Information", "01/02/2026 10:00:00", "Connection timer initialised"),
                new LogItem("Shop", "Error", "01/02/2026 10:01:00", "Communication initiated; status: FAIL"),
            }).WriteAllLogDataToFile();
            // Two hand-made lines are appended in the saved field order: the first has an empty
            // source, the second an empty message. Neither appears after loading.
            char d = Constants.Delimiter;
            File.AppendAllText(Path.Combine(folder, Constants.WCLogFileName), d + "01/02/2026 10:02:00" + d + "Error" + d + "no source" + d + "\n"
                + "Shop" + d + "01/02/2026 10:03:00" + d + "Error" + d + d + "\n");

            var loaded = new LogData(true);

            Assert.Equal(new[] { "Connection timer initialised", "Communication initiated; status: FAIL" }, loaded.Select(l => l.Message));
            Assert.Equal(new[] { "Information", "Error" }, loaded.Select(l => l.Level));
            // The timestamp is kept as the exact string that was saved.
            Assert.Equal("01/02/2026 10:01:00", loaded[1].Timestamp);
        }

        [Fact]
        public void ApplicationListIsSortedByNameWithoutBlankUrls()
        {
            string folder = DataFolder.Clean();
            // Three applications are written by hand, with names and URLs stored as base64 of
            // UTF-8.
            using (var writer = new BinaryWriter(File.Open(Path.Combine(folder, Constants.WCAppListFileName), FileMode.Create)))
            {
                writer.Write(3);
                foreach (var app in new[] { new ConnectedApp(1, "Zeta Books", "http://127.0.0.1:9000/zeta/"), new ConnectedApp(2, "Blank", " "), new ConnectedApp(3, "Alpha Shop", "http://127.0.0.1:9000/alpha/") })
                {
                    writer.Write(app.Id);
                    writer.Write(Convert.ToBase64String(Encoding.UTF8.GetBytes(app.Name)));
                    writer.Write(Convert.ToBase64String(Encoding.UTF8.GetBytes(app.Url)));
                }
            }

            var list = new ConnectedAppData();

            // On load, the application with a blank URL is dropped and the rest are sorted by
            // name.
            Assert.Equal(new[] { "Alpha Shop", "Zeta Books" }, list.Select(a => a.Name));
            Assert.Equal("http://127.0.0.1:9000/alpha/", list[0].Url);
        }

        [Fact]
        public void ConnectionItemPasswordComesBackThroughProtection()
        {
            using (var item = new ConnectionItem(false))
            {
                item.Password = Secure("pa55");
                // ProtectPass turns the password into bytes, and UnprotectPass turns those bytes
                // back into a SecureString.
                byte[] stored = item.ProtectPass();
                item.Password = null;

                item.UnprotectPass(stored);
                Assert.Equal("pa55", new NetworkCredential(string.Empty, item.Password).Password);

                // An empty byte array gives an empty password rather than an error.
                item.UnprotectPass(new byte[0]);
                Assert.Equal(0, item.Password.Length);
            }
        }

        [Fact]
        public void LoggedEventsReachListenersAndTheLogFile()
        {
            string folder = DataFolder.Clean();
            var received = new List<EventLogItem>();
            EventHandler<LogItemEventArgs> listener = (sender, e) =>
            {
                lock (received)
                {
                    received.Add(e.EventItem);
                }
            };
            WCEventLog.EventLogged += listener;
            try
            {
                WCEventLog.LogEvent("Listener test", "Error", "first event");
                WCEventLog.LogEvent("", "Error", "event with no source");
            }
            finally
            {
                // The handler is removed in finally because the event is static, so otherwise it
                // would keep receiving events in later tests.
                WCEventLog.EventLogged -= listener;
            }

            lock (received)
            {
                // The match is on messages containing "event", and both logged messages contain
                // that word. Single therefore also shows that the event with an empty source never
                // reached listeners.
                var evt = Assert.Single(received, e => e.Message.Contains("event"));
                Assert.Equal("Listener test", evt.Source);
                Assert.Equal("Error", evt.Level);
                Assert.Equal("first event", evt.Message);
                evt.WriteToFile();
            }

            // Written after the first event, so the load below expects it second.
            new EventLogItem { Source = "Listener test", Level = "Information", Timestamp = "01/02/2026 11:00:00", Message = "second event" }.WriteToFile();

            var loaded = new LogData(true);
            Assert.Equal(new[] { "first event", "second event" }, loaded.Select(l => l.Message));
            Assert.Equal("Listener test", loaded[1].Source);
        }
    }
}
