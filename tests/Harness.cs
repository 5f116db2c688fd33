using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework;
using Torritix.Client.Framework.Common.InterAgentMessaging;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapters;
using Torritix.Remediation.Agent.Plugin.ExecutionManager;

// The server stand-in on a free loopback port and, once started, the plug-in joined as the agent
// joins it. Without plans of its own it serves the example's plans and scripts.
public sealed class Harness : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("exemgr-").FullName;
    public string DataFolder => Path.Combine(Folder, "data");
    public string ScriptsFolder { get; }
    public string Address { get; }
    public RemediationServer Server { get; }
    private ExecutionManagerPlugin _plugin;

    public Harness(string plansJson = null)
    {
        string plansFile = "example/plans.json";
        ScriptsFolder = "example/scripts";
        if (plansJson != null)
        {
            plansFile = Path.Combine(Folder, "plans.json");
            ScriptsFolder = Directory.CreateDirectory(Path.Combine(Folder, "scripts")).FullName;
            File.WriteAllText(plansFile, plansJson);
        }
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        Server = new RemediationServer(Address, plansFile, ScriptsFolder);
    }

    public void StartPlugin()
    {
        var agent = new ConsoleAgent(DataFolder);
        _plugin = new ExecutionManagerPlugin(agent);
        _plugin.Start();
        _plugin.OnStartupComplete(agent, new StartupCompletedEventArgs { RestAdapter = new RemediationRestAdapter(Address) });
        _plugin.ScheduleRemediationTreeDownload(0);
    }

    // The next request that the server printed and that starts with the given text.
    public string Next(string start)
    {
        while (Server.Requests.TryTake(out string line, TimeSpan.FromSeconds(60)))
        {
            if (line.StartsWith(start))
            {
                return line;
            }
        }
        throw new TimeoutException($"No request starting with {start}");
    }

    public JObject NextUpload() => JObject.Parse(Next("POST ").Split(' ', 3)[2]);

    public void Dispose()
    {
        _plugin?.Stop();
        Server.Dispose();
        Directory.Delete(Folder, true);
    }
}
