/*
 * A console example that schedules one connection from six command-line arguments and echoes every
 * logged event until Enter is pressed. It creates a request processor, a response processor and a
 * ConnectionItem, fills in the connection from the arguments, starts its timer, then blocks on
 * ReadLine. The using blocks dispose all three on exit.
 */
using System;
using System.Security;
using Pelvetro.WebConnector.Infrastructure;

namespace ConnectorExample
{
    /// <summary>
    /// Runs one connection as the Admin runs it: one request processor and one response processor,
    /// a scheduled ConnectionItem, and every logged event written to the console.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Fewer than six arguments prints the usage line, and any extra arguments are ignored.
            if (args.Length < 6)
            {
                Console.WriteLine("usage: ConnectorExample <request URL> <company file> <minutes> <provider id> <user> <password>");
                return;
            }

            // The handler is subscribed before the processors are created, so anything logged
            // while they are built also reaches the console.
            WCEventLog.EventLogged += (sender, e) =>
                Console.WriteLine(e.EventItem.Timestamp + " " + e.EventItem.Source + " " + e.EventItem.Level + ": " + e.EventItem.Message);

            // The password argument is copied one character at a time into a SecureString, the
            // type the Password property takes.
            var password = new SecureString();
            foreach (char c in args[5])
            {
                password.AppendChar(c);
            }

            using (var requestProcessor = new RequestProcessor(false))
            using (var responseProcessor = new ResponseProcessor(false))
            using (var connection = new ConnectionItem(false))
            {
                connection.Name = "Example";
                connection.RequestURI = args[0];
                connection.DataFilePath = args[1];
                // A non-numeric minutes argument makes int.Parse throw before the timer is set,
                // and the using blocks still dispose what was created.
                connection.ScheduleMinutes = int.Parse(args[2]);
                connection.IsActive = true;
                connection.ProviderId = args[3];
                connection.UserName = args[4];
                connection.Password = password;
                connection.SetConnectionTimer();

                Console.WriteLine("Connection scheduled every " + connection.ScheduleMinutes + " minutes; Enter stops");
                // ReadLine keeps Main, and with it the processors, alive while the timer fires.
                // Leaving the using blocks then disposes the connection, the response processor
                // and the request processor, in that order.
                Console.ReadLine();
            }
        }
    }
}
