// Stand-in for the vendor's update server, for runs and tests on 127.0.0.1 only.
//
//   mono UpdateServer.exe <port> <folder>
//
// Serves the files of <folder> on http://127.0.0.1:<port>/ (GET and HEAD; 404 when a file is
// missing). In products.json every "{base}" is replaced by http://127.0.0.1:<port>, so the firmware
// addresses in the file point back at this server whatever port it runs on.
//
// Takes failure reports: POST /api/reportFailure with the JSON of ReportFailureRequest (the
// program's own contract, src/Core/Reporting, compiled into this stand-in):
//   {"isFailure":true,"product":"...","email":"...","fullName":"...","note":"...","logRaw":[bytes]}
// It stores the log as <folder>/reports/<id>.log and the other fields, the log size and the time
// as <folder>/reports/<id>.json, and answers the JSON of ReportFailureResponse:
//   {"message":"...","feedbackId":"<id>","logSize":<bytes of the log received>}
// Ids count up from the reports already in the folder. A body that is not such JSON gets 400.
//
// The folder holds what the program's settings name (see stubs/run.sh): products.json,
// version.txt (first line the newest manager version, second line its release time
// "yyyy-MM-dd HH:mm:ss"), the firmware packages and the setup file. stubs/UpdateServer/make_site.py
// builds the sample site.
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using Alvotra.FirmwareManager.Core.Reporting;

namespace UpdateServer
{
    /// <summary>
    /// The HTTP side of the stand-in; Program runs it from the command line, tests in their own process.
    /// </summary>
    public class Server : IDisposable
    {
        /// <summary>Path that takes failure reports.</summary>
        public const string ReportPath = "/api/reportFailure";

        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private readonly object reportLock = new object();

        /// <summary>Written to for every request answered; null for none.</summary>
        public TextWriter Log;

        public Server(int port, string folder)
        {
            this.folder = Path.GetFullPath(folder);
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
        }

        /// <summary>http://127.0.0.1:port, without a slash at the end.</summary>
        public string BaseUrl { get; }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                if (request.HttpMethod == "POST" && request.Url.AbsolutePath == ReportPath)
                    TakeReport(request, response);
                else if (request.HttpMethod == "GET" || request.HttpMethod == "HEAD")
                    Send(request, response);
                else
                    response.StatusCode = 405;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                response.StatusCode = 500;
            }
            Log?.WriteLine("{0} {1} {2}", request.HttpMethod, request.Url.AbsolutePath, response.StatusCode);
            try
            {
                response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        private void Send(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/')));
            if (!path.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }
            var data = File.ReadAllBytes(path);
            if (Path.GetFileName(path) == "products.json")
                data = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(data).Replace("{base}", BaseUrl));
            response.ContentType = path.EndsWith(".json") ? "application/json" : path.EndsWith(".txt") ? "text/plain" : "application/octet-stream";
            response.ContentLength64 = data.Length;
            if (request.HttpMethod == "GET")
                response.OutputStream.Write(data, 0, data.Length);
        }

        private void TakeReport(HttpListenerRequest request, HttpListenerResponse response)
        {
            ReportFailureRequest report;
            try
            {
                report = (ReportFailureRequest)new DataContractJsonSerializer(typeof(ReportFailureRequest)).ReadObject(request.InputStream);
            }
            catch (SerializationException)
            {
                response.StatusCode = 400;
                return;
            }
            var log = report.LogRaw ?? new byte[0];
            string id;
            lock (reportLock)
            {
                var reports = Directory.CreateDirectory(Path.Combine(folder, "reports")).FullName;
                id = (Directory.GetFiles(reports, "*.json").Length + 1).ToString();
                File.WriteAllBytes(Path.Combine(reports, id + ".log"), log);
                var fields = new ReportFailureRequest { IsFailure = report.IsFailure, Product = report.Product, Email = report.Email, FullName = report.FullName, Note = report.Note };
                using (var file = File.Create(Path.Combine(reports, id + ".json")))
                {
                    new DataContractJsonSerializer(typeof(StoredReport)).WriteObject(file, new StoredReport { Request = fields, LogSize = log.Length, Received = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
                }
            }
            var answer = new ReportFailureResponse
            {
                Message = string.Format("Report {0} received with a log of {1} bytes.", id, log.Length),
                FeedbackId = id,
                LogSize = log.Length,
            };
            response.ContentType = "application/json";
            new DataContractJsonSerializer(typeof(ReportFailureResponse)).WriteObject(response.OutputStream, answer);
        }

        /// <summary>What reports/&lt;id&gt;.json holds: the request without its log, the log size and the time.</summary>
        [DataContract]
        private class StoredReport
        {
            [DataMember(Name = "request")]
            public ReportFailureRequest Request;

            [DataMember(Name = "logSize")]
            public long LogSize;

            [DataMember(Name = "received")]
            public string Received;
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port) || !Directory.Exists(args[1]))
            {
                Console.Error.WriteLine("usage: mono UpdateServer.exe <port> <folder>");
                return 2;
            }
            using (var server = new Server(port, args[1]) { Log = Console.Out })
            {
                server.Start();
                Console.WriteLine("Update server stand-in on {0}/ serving {1}; reports to {0}{2}", server.BaseUrl, Path.GetFullPath(args[1]), Server.ReportPath);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
