// Stand-in for the connected application's web host, the server that sends the connector its
// qbXML requests and takes back the responses. The real host cannot be had here. This one serves
// request files in turn and prints what the connector sends it; the real host replaces it by its
// request URL in a connection.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace HostStandIn
{
    public class Host : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        private readonly string responseAddress;
        private readonly string[] requestFiles;
        private readonly int tryAgainIn;
        private readonly TextWriter output;
        private readonly object sync = new object();
        private int next;

        /// <summary>
        /// Serves the request files in order on prefix; once they are used up, an empty request
        /// with tryAgainIn. Everything received is printed to output.
        /// </summary>
        public Host(string prefix, int tryAgainIn, string[] requestFiles, TextWriter output)
        {
            this.prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            this.responseAddress = this.prefix + "response";
            this.tryAgainIn = tryAgainIn;
            this.requestFiles = requestFiles;
            this.output = output;
            this.listener.Prefixes.Add(this.prefix);
        }

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: HostStandIn <prefix, such as http://127.0.0.1:8085/wc/> [--tryagain <minutes>] [request file ...]");
                return;
            }

            int tryAgain = 0;
            int first = 1;
            if (args.Length > 2 && args[1] == "--tryagain")
            {
                tryAgain = int.Parse(args[2]);
                first = 3;
            }

            var files = new string[args.Length - first];
            Array.Copy(args, first, files, 0, files.Length);

            using (var host = new Host(args[0], tryAgain, files, Console.Out))
            {
                host.Start();
                Console.WriteLine("Listening on " + host.prefix + "; responses to " + host.responseAddress + "; Enter stops");
                Console.ReadLine();
            }
        }

        public void Start()
        {
            this.listener.Start();
            Task.Run(this.Listen);
        }

        public void Dispose()
        {
            if (this.listener.IsListening)
            {
                this.listener.Stop();
            }

            this.listener.Close();
        }

        private async Task Listen()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await this.listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                this.Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string body = string.Empty;
            try
            {
                if (request.HttpMethod == "GET" && request.Url.AbsolutePath == new Uri(this.prefix).AbsolutePath)
                {
                    body = this.AnswerRequest(request);
                }
                else if (request.HttpMethod == "POST" && request.Url.AbsolutePath == new Uri(this.responseAddress).AbsolutePath)
                {
                    body = this.AnswerResponse(request);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            catch (Exception ex)
            {
                this.Print("error: " + ex.Message);
                context.Response.StatusCode = 500;
                body = string.Empty;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string AnswerRequest(HttpListenerRequest request)
        {
            string user = string.Empty;
            string auth = request.Headers["Authorization"];
            if (auth != null && auth.StartsWith("Basic "))
            {
                user = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(':')[0];
            }

            this.Print("GET id=" + request.QueryString["id"] + " state=" + request.QueryString["state"] + " user=" + user);

            var answer = new JObject();
            answer["postURL"] = this.responseAddress;
            lock (this.sync)
            {
                if (this.next < this.requestFiles.Length)
                {
                    answer["qbXMLRequest"] = File.ReadAllText(this.requestFiles[this.next]);
                    answer["tryAgainIn"] = 0;
                    this.next++;
                }
                else
                {
                    answer["qbXMLRequest"] = string.Empty;
                    answer["tryAgainIn"] = this.tryAgainIn;
                }
            }

            return answer.ToString();
        }

        private string AnswerResponse(HttpListenerRequest request)
        {
            JObject posted;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                posted = JObject.Parse(reader.ReadToEnd());
            }

            this.Print("POST connectorId=" + posted["connectorId"] + " errorCode=" + posted["errorCode"] + " errorMsg=" + posted["errorMsg"]
                + " qbXMLResponse=" + posted["qbXMLResponse"]);

            var answer = new JObject();
            lock (this.sync)
            {
                bool remaining = this.next < this.requestFiles.Length;
                answer["repeatCommunication"] = remaining;
                answer["state"] = remaining ? Path.GetFileName(this.requestFiles[this.next]) : string.Empty;
            }

            return answer.ToString();
        }

        private void Print(string line)
        {
            lock (this.output)
            {
                this.output.WriteLine(line);
            }
        }
    }
}
