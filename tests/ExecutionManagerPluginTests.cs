using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapters;
using Torritix.Remediation.Agent.Plugin.ExecutionManager;
using Xunit;

public class ExecutionManagerPluginTests
{
    private static JObject Node(string id, string script) =>
        new JObject { ["Id"] = id, ["ExecutionUnit"] = "Powershell", ["Input"] = new JObject { ["Script"] = script }.ToString() };

    private static JObject Plan(string incidentId, string script, string childScript) => new JObject
    {
        ["IncidentId"] = incidentId,
        ["ExecutionTree"] = new JObject { ["Node"] = Node("1", script), ["Children"] = new JArray(new JObject { ["Node"] = Node("2", childScript) }) }
    };

    [Fact]
    public void ScheduledDownloadReachesTheServer()
    {
        using var harness = new Harness("[]");
        harness.StartPlugin();
        harness.Next("GET /" + Resources.DownloadExecutionTreeApiPath);
    }

    [Fact]
    public void CallbacksArrivingAfterStopAbortQuietly()
    {
        var plugin = new ExecutionManagerPlugin(new ConsoleAgent(Path.GetTempPath()));
        plugin.Start();
        plugin.Stop();
        plugin.ProcessDownloadedTree(new RestSharp.RestResponse { Content = "[]" });
        plugin.ProcessSkillExecutionResult(new ExecutionResult());
        plugin.ProcessTreeResultUploadResponseContent(new ExecutionTreeDto(), "{}");
    }

    [Fact]
    public void UploadKeepsSkippedAndLeavesOutSent()
    {
        using var harness = new Harness(new JArray(new JObject { ["IncidentId"] = "INC-7" }).ToString());
        var log = new ConsoleAgent(harness.DataFolder).CreateLogger("TEST", GetType());
        var answers = new List<string>();
        foreach (var status in new[] { RemediationStatus.Skipped, RemediationStatus.Sent })
        {
            var tree = new ExecutionTreeDto { IncidentId = "INC-7", RemediationStatus = status };
            var upload = new TreeResultUploadWorkUnit(log, new RemediationRestAdapter(harness.Address), CancellationToken.None, (_, answer) => answers.Add(answer), tree);
            Assert.True(upload.PerformProcessing());
        }
        Assert.Equal("Skipped", (string)harness.NextUpload()["RemediationStatus"]);
        Assert.False(harness.NextUpload().ContainsKey("RemediationStatus"));
        Assert.All(answers, answer => Assert.True((bool)JObject.Parse(answer)["isSuccess"]));
    }

    [Fact]
    public void PlanScriptsAreSavedAndRunAndTheExecutedTreeIsUploaded()
    {
        using var harness = new Harness();
        harness.StartPlugin();
        var upload = harness.NextUpload();
        Assert.Equal("Succeeded", (string)upload["RemediationStatus"]);
        Assert.Equal("Service checked", (string)upload["ExecutionTree"]["Node"]["Output"]);
        Assert.Equal("Service restarted", (string)upload["ExecutionTree"]["Children"][0]["Node"]["Output"]);
        Assert.True(File.Exists(Path.Combine(harness.DataFolder, Resources.PowerShellDirectoryName, "restart-service.ps1")));
    }

    [Fact]
    public void FailedRootKeepsItsChildFromRunningAndAnEscapingScriptIdIsRefused()
    {
        using var harness = new Harness(new JArray(Plan("INC-ESC", "../x", "child"), Plan("INC-FAIL", "fail", "child")).ToString());
        File.WriteAllText(Path.Combine(harness.Folder, "x.ps1"), "Write-Output x");
        File.WriteAllText(Path.Combine(harness.ScriptsFolder, "fail.ps1"), "throw 'disk is full'");
        File.WriteAllText(Path.Combine(harness.ScriptsFolder, "child.ps1"), "Write-Output child");
        harness.StartPlugin();

        // Plans run and upload in order, so the escaping plan, had it run, would come first.
        var upload = harness.NextUpload();
        Assert.Equal("INC-FAIL", (string)upload["IncidentId"]);
        Assert.Equal("Failed", (string)upload["RemediationStatus"]);
        Assert.Contains("disk is full", (string)upload["ExecutionTree"]["Node"]["Output"]);
        Assert.Null((string)upload["ExecutionTree"]["Children"][0]["Node"]["Output"]);
        Assert.False(File.Exists(Path.Combine(harness.DataFolder, "x.ps1")));
    }

    [Fact]
    public void InvalidPlanListIsReportedSkippedAndNothingRuns()
    {
        var plans = new JArray(Plan("INC-OK", "child", "child"), new JObject { ["IncidentId"] = "INC-BAD", ["ExecutionTree"] = new JObject() });
        using var harness = new Harness(plans.ToString());
        File.WriteAllText(Path.Combine(harness.ScriptsFolder, "child.ps1"), "Write-Output child");
        harness.StartPlugin();

        var uploads = new[] { harness.NextUpload(), harness.NextUpload() };
        Assert.Equal(new[] { "INC-OK", "INC-BAD" }, uploads.Select(upload => (string)upload["IncidentId"]));
        Assert.All(uploads, upload => Assert.Equal("Skipped", (string)upload["RemediationStatus"]));
        Assert.False(Directory.Exists(Path.Combine(harness.DataFolder, Resources.PowerShellDirectoryName)));
    }
}
