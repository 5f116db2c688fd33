using Torritix.Client.Framework;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.InterAgentMessaging;
using Torritix.Client.Framework.Helper;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Remediation.Agent.Common.Utilities;
using Torritix.Remediation.Engine;
using Torritix.Remediation.Skills;
using Lamar;
using NJsonSchema;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Torritix.Remediation.Agent.Plugin.ExecutionManager
{
    [Plugin("{F385D3D8-E63D-4538-A044-578795B7EC73}", "Execution Manager Plugin", Version = "1.0")]
    public sealed class ExecutionManagerPlugin : BaseAgentPlugin, IExecutionManager, IAwaitStartup
    {
        private const string PluginName = "Execution Manager Plugin";
        private const string PluginVersion = "1.0";
        public const string PluginLogId = "EXEMGR";

        private static readonly AgentPluginInfo AgentPluginInfo = new AgentPluginInfo()
        {
            PluginGuid = new Guid("{F385D3D8-E63D-4538-A044-578795B7EC73}"),
            PluginName = PluginName,
            PluginDescription = Resources.ExecutionManagerPluginDescription,
            PluginVersion = PluginVersion
        };

        private IRemediationRestAdapter _restAdapter;
        private IContainer _skillsContainer;
        private IContainer _remediationEngineContainer;
        private INestedContainer _nestedSkillsContainer;
        private INestedContainer _nestedRemediationEngineContainer;
        private readonly IAgent _agent;
        private readonly ILog _log;

        private readonly uint _queueCapacity = 100;
        private readonly CancellationTokenSource _tokenSource;
        // Taken once while the source is alive: callbacks can still run after stopping disposes it.
        private readonly CancellationToken _token;

        private readonly Timer TreeDownloadWorkUnitGenerator;
        private readonly IWorkUnitProcessor TreeDownloadProcessor;
        private readonly IWorkUnitProcessor SkillExecutionProcessor;
        private readonly IWorkUnitProcessor TreeResultUploadProcessor;
        private readonly IFileUtility FileUtility;

        private readonly IJSONSchemaValidator _executionTreeResponseValidator;

        public ExecutionManagerPlugin(IAgent agent) : base(agent, PluginLogId)
        {
            _agent = agent;
            _log = _agent.CreateLogger(PluginLogId, _agent.GetType());
            _tokenSource = new CancellationTokenSource();
            _token = _tokenSource.Token;

            FileUtility = new FileUtility();
            TreeDownloadProcessor = new WorkUnitProcessor(_log, "Remediation Tree Download", 1);
            // Passes 0 as the capacity, unlike the upload processor's 100; plans are executed one
            // at a time as they are queued.
            SkillExecutionProcessor = new WorkUnitProcessor(
                _log,
                "Skill Execution",
                0);
            TreeResultUploadProcessor = new WorkUnitProcessor(
                _log,
                "Tree Result Upload",
                _queueCapacity);

            // Created with infinite due time and period, so it never fires until
            // ScheduleRemediationTreeDownload arms it, and then fires only once per call.
            TreeDownloadWorkUnitGenerator = new Timer(
                callback: GenerateTreeDownloadWorkUnit,
                state: default, 
                dueTime: Timeout.Infinite, 
                period: Timeout.Infinite);

            _executionTreeResponseValidator = new JSONSchemaValidator();
        }

        public override AgentPluginInfo GetAgentPluginInfo() => AgentPluginInfo;

        protected override void OnPluginStarting()
        {
            _log.Info("Starting...");
            _skillsContainer = SkillsContainer.GetContainer();
            _remediationEngineContainer = RemediationEngineContainer.GetContainer();
            _log.Info("Started.");
        }

        protected override void OnPluginStopping()
        {
            _log.Info("Stopping...");
            if (_tokenSource != null)
            {
                // Cancelling first lets in-flight work units and callbacks see the request and
                // stop before the processors are disposed.
                _tokenSource.Cancel();
            }
            // The timer is stopped before disposal so no new download work unit is queued during
            // shutdown.
            TreeDownloadWorkUnitGenerator.Change(Timeout.Infinite, Timeout.Infinite);
            TreeDownloadWorkUnitGenerator.Dispose();
            TreeDownloadProcessor.Dispose();
            SkillExecutionProcessor.Dispose();
            TreeResultUploadProcessor.Dispose();
            _nestedSkillsContainer?.Dispose();
            _nestedRemediationEngineContainer?.Dispose();
            _tokenSource.Dispose();
            _log.Info("Stopped.");
        }

        public void OnStartupComplete(object sender, StartupCompletedEventArgs e)
        {
            try
            {
                _log.Info("Received startup notification.");
                // The REST adapter is only set here; download or upload work created before
                // startup completes receives a null adapter.
                _restAdapter = (IRemediationRestAdapter)e.RestAdapter;
            }
            catch (Exception ex)
            {
                _log.Fatal($"OnStartupComplete: Failed to process startup notification: {ex.Message}");
                _log.Trace(ex);
            }
        }
        
        public void ScheduleRemediationTreeDownload(uint delayInMinutes)
        {
            var timeSpan = TimeSpan.FromMinutes(delayInMinutes);
            // Each call replaces any pending schedule; the cast to int limits the delay to
            // int.MaxValue milliseconds, about 35791 minutes.
            this.TreeDownloadWorkUnitGenerator.Change((int)timeSpan.TotalMilliseconds, Timeout.Infinite);
            _log.Info($"{nameof(ScheduleRemediationTreeDownload)} - Download execution tree will initiate at {DateTime.Now.AddMinutes(delayInMinutes)}");
        }

        private void GenerateTreeDownloadWorkUnit(object state)
        {
            TreeDownloadWorkUnit treeDownloadWU = new TreeDownloadWorkUnit(
                    _log, 
                    this._restAdapter,
                    this._token, ProcessDownloadedTree);

            TreeDownloadProcessor.AddWorkUnitToQueue(treeDownloadWU);
        }

        public void ProcessDownloadedTree(RestSharp.IRestResponse response)
        {
            _log.Info($"{nameof(ProcessDownloadedTree)} - Server indicated a successful remediation tree download");

            // Callbacks can arrive after shutdown has begun, so each one checks the token before
            // scheduling further work.
            if (this._token.IsCancellationRequested)
            {
                _log.Warning($"{nameof(ProcessDownloadedTree)} - Cancellation of processing has been requested. Aborting work unit processing...");
                return;
            }

            // A literal "[]" means the server has no plans; it is treated the same as an empty
            // body.
            if(!string.IsNullOrEmpty(response.Content) && response.Content != "[]")
            {
                // A false result never reaches here because validation throws on an invalid
                // schema; the exception leaves this method before any skills are scheduled.
                if (ValidateExecutionTreeResponse(response.Content))
                {
                    base.Log.Info($" ProcessDownloadedTree - Execution Tree download response schema is valid.");
                }

                // Schedules left over from the previous download are dropped, so a new plan list
                // replaces, rather than adds to, the pending executions.
                SkillExecutionProcessor.ClearQueue();
                var deserializedTreeResponseList = JsonConvert.DeserializeObject<List<ExecutionTreeDto>>(response.Content);

                foreach (var deserializedTreeResponse in deserializedTreeResponseList)
                {
                    ScheduleSkillExecutionWorkUnit(deserializedTreeResponse);
                }
            }
            else
            {
                _log.Info($"{nameof(ProcessDownloadedTree)} - No remediations are available to download");
            }

            _log.Info($"{nameof(ProcessDownloadedTree)} - Remediation tree processing has completed/scheduled");
        }

        private void ScheduleSkillExecutionWorkUnit(ExecutionTreeDto skillTreeDto)
        {
            var skillTreeJson = JsonConvert.SerializeObject(skillTreeDto);
            SkillSettings skillSettings = new SkillSettings
            {
                log = this._log,
                PowerShellFolderPath = Path.Combine(_agent.AgentDataDirectory, Resources.PowerShellDirectoryName),
            };

            // Each plan gets fresh nested containers so skill and engine instances are not shared
            // between trees; the fields hold only the most recent pair, so the previous pair is
            // disposed as it is replaced, and the last one when the plug-in stops.
            _nestedSkillsContainer?.Dispose();
            _nestedSkillsContainer = _skillsContainer.GetNestedContainer();
            _nestedSkillsContainer.Inject(skillSettings);
            var allSkills = _nestedSkillsContainer.GetAllInstances<ISkill>();

            _nestedRemediationEngineContainer?.Dispose();
            _nestedRemediationEngineContainer = _remediationEngineContainer.GetNestedContainer();
            _nestedRemediationEngineContainer.Inject<IAgent>(this._agent);
            _nestedRemediationEngineContainer.Inject(this._log);
            _nestedRemediationEngineContainer.Inject(allSkills);
            var newTree = _nestedRemediationEngineContainer.GetInstance<IRemediationTree>();
            newTree.InputTree = skillTreeJson;

            SkillExecutionWorkUnit skillExecWU = new SkillExecutionWorkUnit(
                this._agent,
                this._log,
                this._restAdapter,
                this._token,
                ProcessSkillExecutionResult,
                FileUtility,
                newTree,
                skillSettings.PowerShellFolderPath);

            SkillExecutionProcessor.AddWorkUnitToQueue(skillExecWU);
        }

        public void ProcessSkillExecutionResult(ExecutionResult result)
        {
            _log.Info($"{nameof(ProcessSkillExecutionResult)} - Processing skill execution result");

            if (this._token.IsCancellationRequested)
            {
                _log.Warning($"{nameof(ProcessSkillExecutionResult)} - Cancellation of processing has been requested. Aborting work unit processing...");
                return;
            }

            ExecutionTreeDto executedTreeDto = JsonConvert.DeserializeObject<ExecutionTreeDto>(result.ExecutedTree);
            // The executed tree carries no status of its own, so the engine's parsed tree status
            // is copied on before upload.
            executedTreeDto.RemediationStatus = result.TreeStatus;

            TreeResultUploadWorkUnit treeResultUploadWU = new TreeResultUploadWorkUnit(
                _log,
                this._restAdapter,
                this._token, ProcessTreeResultUploadResponseContent,
                executedTreeDto);

            TreeResultUploadProcessor.AddWorkUnitToQueue(treeResultUploadWU);
        }

        public void ProcessTreeResultUploadResponseContent(ExecutionTreeDto treeResult, string responseContent)
        {
            _log.Info($"{nameof(ProcessTreeResultUploadResponseContent)} - Processing tree result upload response");

            if (this._token.IsCancellationRequested)
            {
                _log.Warning($"{nameof(ProcessTreeResultUploadResponseContent)} - Cancellation of processing has been requested. Aborting work unit processing...");
                return;
            }

            // The response must be a JSON object; a missing or non-boolean isSuccess value is
            // logged as an unexpected response instead of thrown.
            dynamic uploadResponse = Newtonsoft.Json.Linq.JObject.Parse(responseContent);
            var result = uploadResponse["isSuccess"];
            bool uploadResult;
            if (bool.TryParse(result?.ToString(), out uploadResult))
            {
                if (uploadResult)
                {
                    _log.Info($"{nameof(ProcessTreeResultUploadResponseContent)} - updated incident ID {treeResult.IncidentId} at the server.");
                }
                else
                {
                    _log.Error($"{nameof(ProcessTreeResultUploadResponseContent)} - failed to update incident ID {treeResult.IncidentId} at the server.");
                }
            }
            else
            {
                _log.Error($"{nameof(ProcessTreeResultUploadResponseContent)} - failed to update incident ID {treeResult.IncidentId} at the server, unexpected response.");
            }
        }
        private bool ValidateExecutionTreeResponse(string response)
        {
            bool isValid = false;
            try
            {
                JsonSchema schema;
                _executionTreeResponseValidator.ReadJsonSchema("ExecutionTreeDownloadResponse", null, out schema);
                isValid = _executionTreeResponseValidator.ValidateSchema(response, schema, null);
                // Deserialisation happens before the validity check because the skipped-status
                // uploads need the plan objects.
                var deserializedTreeResponseList = JsonConvert.DeserializeObject<List<ExecutionTreeDto>>(response);
                // On a schema failure every plan is still reported to the server as Skipped before
                // the throw, so incidents are not left without an outcome.
                if (!isValid)
                {
                    foreach (var deserializedTreeResponse in deserializedTreeResponseList)
                    {
                        deserializedTreeResponse.RemediationStatus = RemediationStatus.Skipped;
                        TreeResultUploadWorkUnit treeResultUploadWU = new TreeResultUploadWorkUnit(
                            _log,
                            this._restAdapter,
                            this._token, ProcessTreeResultUploadResponseContent,
                            deserializedTreeResponse);

                        TreeResultUploadProcessor.AddWorkUnitToQueue(treeResultUploadWU);
                    }
                    base.Log.Error($"Invalid downloaded execution tree response schema");
                    throw new Exception($"Invalid downloaded execution tree response schema");
                }
            }
            catch (Exception ex)
            {
                base.Log.Error($"ValidateExecutionTreeSchema Error: {ex.Message}");
                base.Log.Trace(ex.ToString());
                throw;
            }

            return isValid;
        }
    }
}
