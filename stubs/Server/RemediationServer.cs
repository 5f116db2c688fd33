// Stand-in for the remediation server (a server that commands agents, not rebuilt here): on the
// loopback address it is given, it serves a plans file and a folder of scripts, and prints each
// request and each uploaded tree. It routes the plug-in's own Resources paths.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torritix.Remediation.Agent.Plugin.ExecutionManager;

public sealed class RemediationServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly string _plansFile;
    private readonly string _scriptsFolder;

    // Every request as printed, for whoever waits on the server.
    public BlockingCollection<string> Requests { get; } = new BlockingCollection<string>();

    public RemediationServer(string baseAddress, string plansFile, string scriptsFolder)
    {
        _plansFile = plansFile;
        _scriptsFolder = scriptsFolder;
        _listener.Prefixes.Add(baseAddress);
        _listener.Start();
        Task.Run(ServeAsync);
    }

    public static void Main(string[] args)
    {
        using (new RemediationServer(args[0], args[1], args[2]))
        {
            Console.WriteLine($"Remediation server stand-in listening on {args[0]}; Enter stops it.");
            Console.ReadLine();
        }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            Answer(context);
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        string path = request.Url.AbsolutePath.Trim('/');
        string line = $"{request.HttpMethod} {request.Url.PathAndQuery}";
        byte[] answer = null;

        if (request.HttpMethod == "GET" && path == Resources.DownloadExecutionTreeApiPath)
        {
            answer = File.ReadAllBytes(_plansFile);
        }
        else if (request.HttpMethod == "GET" && path == Resources.FileDownloadPath)
        {
            string script = Path.Combine(_scriptsFolder, request.QueryString["Id"] + Resources.PowerShellExtension);
            answer = File.Exists(script) ? File.ReadAllBytes(script) : null;
        }
        else if (request.HttpMethod == "POST" && path == Resources.UpdateExecutionTreeApiPath)
        {
            string body = new StreamReader(request.InputStream).ReadToEnd();
            line += " " + body;
            string incidentId = (string)JObject.Parse(body)["IncidentId"];
            bool known = JArray.Parse(File.ReadAllText(_plansFile)).Any(plan => (string)plan["IncidentId"] == incidentId);
            answer = Encoding.UTF8.GetBytes(new JObject { ["isSuccess"] = known }.ToString());
        }

        Console.WriteLine(line);
        Requests.Add(line);
        context.Response.StatusCode = answer == null ? 404 : 200;
        context.Response.Close(answer ?? Array.Empty<byte>(), false);
    }

    public void Dispose() => _listener.Close();
}
