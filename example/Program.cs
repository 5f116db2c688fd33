// The agent's part, and no more: given the server's address and a data folder, it starts the
// plug-in, hands it the REST adapter, schedules the download at once and stops it on Enter.
using System;
using Torritix.Client.Framework;
using Torritix.Client.Framework.Common.InterAgentMessaging;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapters;
using Torritix.Remediation.Agent.Plugin.ExecutionManager;

var agent = new ConsoleAgent(args[1]);
var plugin = new ExecutionManagerPlugin(agent);
plugin.Start();
plugin.OnStartupComplete(agent, new StartupCompletedEventArgs { RestAdapter = new RemediationRestAdapter(args[0]) });
plugin.ScheduleRemediationTreeDownload(0);
Console.ReadLine();
plugin.Stop();
