using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.InterAgentMessaging;
using Torritix.Client.Framework.Helper;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.RestProvider;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Remediation.Agent.Common.Utilities;
using Torritix.Remediation.Engine;
using Torritix.Remediation.Skills;
using Lamar;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Torritix.Remediation.Agent.Plugin.ExecutionManager
{
    public sealed class SkillExecutionWorkUnit : BaseRestWorkUnit, IWorkUnit
    {
        public delegate void PostProcessSkillExecutionResultDelegate(ExecutionResult result);
        private readonly IFileUtility FileUtility;
        private readonly IRemediationTree SkillTree;
        private readonly string PowershellFolderPath;

        private readonly IAgent _agent;
        private readonly PostProcessSkillExecutionResultDelegate PerformSkillExecutionResultPostProcessing;

        public SkillExecutionWorkUnit(IAgent agent, ILog log, IRemediationRestAdapter restAdapter, CancellationToken cancelProcessingToken, PostProcessSkillExecutionResultDelegate processingDelegate,
            IFileUtility fileUtility, IRemediationTree skillTree, string powershellFolderPath)
            : base(nameof(SkillExecutionWorkUnit), log, restAdapter, cancelProcessingToken, null)
        {
            ValidationUtils.ThrowIfArgumentNull(fileUtility, nameof(fileUtility));
            ValidationUtils.ThrowIfArgumentNull(skillTree, nameof(skillTree));
            ValidationUtils.ThrowIfNullOrEmptyString(powershellFolderPath, nameof(powershellFolderPath));

            _agent = agent;
            PerformSkillExecutionResultPostProcessing = processingDelegate;
            FileUtility = fileUtility;
            SkillTree = skillTree;
            PowershellFolderPath = powershellFolderPath;
        }

        public bool PerformProcessing()
        {
            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Begin");
            bool isSuccess = false;
            var executionResult = ExecuteTree();

            if (executionResult != null)
            {
                Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Skill tree execution indicated success");
                // A post-processing failure is logged but still counts as success, since the tree
                // itself has already executed.
                if (PerformSkillExecutionResultPostProcessing != null)
                {
                    try
                    {
                        Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Calling into post-processing...");
                        PerformSkillExecutionResultPostProcessing.Invoke(executionResult);
                        Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Post-processing succeeded...");
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} - {ex.Message}");
                        Log.Trace(ex.ToString());
                    }
                }
                isSuccess = true;
            }

            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - End");
            return isSuccess;
        }

        public ExecutionResult ExecuteTree()
        {
            try
            {
                var treeDto = JsonConvert.DeserializeObject<ExecutionTreeDto>(SkillTree.InputTree);
                if (treeDto == null)
                {
                    Log.Error($"[{InstanceName}] {nameof(ExecuteTree)} - Could not deserialize tree.");
                    throw new AbortWorkUnitException("Tree deserialization failed");
                }

                var resolutionSucceeded = true;
                // Only a root node whose execution unit is PowerShell triggers script download; a
                // tree with any other root unit runs without resolving dependencies, even if child
                // nodes are PowerShell.
                if (string.Equals(treeDto.ExecutionTree.Node.ExecutionUnit, SkillType.Powershell.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    Log.Trace($"[{InstanceName}] {nameof(ExecuteTree)} - Resolving dependencies for tree with incidentId {treeDto.IncidentId}");
                    resolutionSucceeded = ResolvePowershellDependencies(treeDto.ExecutionTree, CancelProcessingToken);
                    if (!resolutionSucceeded)
                    {
                        Log.Warning($"[{InstanceName}] {nameof(ExecuteTree)} - Dependency resolution failed for tree with incidentId {treeDto.IncidentId}");
                    }
                }

                if (resolutionSucceeded)
                {
                    SkillTree.ExecuteAsync(CancelProcessingToken).GetAwaiter().GetResult();
                    ExecutionResult result = new ExecutionResult
                    {
                        ExecutedTree = SkillTree.ExecutedTree
                    };

                    RemediationStatus treeStatus;
                    // If the tree status string does not parse, treeStatus keeps the enum's
                    // default value, which is then reported to the server.
                    Enum.TryParse(SkillTree.TreeStatus, out treeStatus);
                    result.TreeStatus = treeStatus;

                    return result;
                }

                Log.Error($"[{InstanceName}] {nameof(ExecuteTree)} - Could not execute tree for incident {treeDto.IncidentId}");
            }
            catch (OperationCanceledException oex) when (oex.CancellationToken == CancelProcessingToken)
            {
                Log.Trace($"[{InstanceName}] {nameof(ExecuteTree)} - Canceled tree execution.");
                throw;
            }
            catch (Exception ex)
            {
                Log.Error($"[{InstanceName}] {nameof(ExecuteTree)}: {ex.Message}");
                Log.Trace(ex.ToString());
                throw new AbortWorkUnitException("Unexpected exception", ex);
            }

            // Reached only when dependency resolution failed; a null result makes
            // PerformProcessing report failure and skip post-processing.
            return null;
        }

        private bool ResolvePowershellDependencies(Tree executionTree, CancellationToken cancellationToken)
        {
            bool result = false;
            var currentNode = executionTree.Node;
            Log.Trace($"[{InstanceName}] {nameof(ResolvePowershellDependencies)} - Resolving dependencies for node {currentNode.Id}");

            if (!string.IsNullOrWhiteSpace(currentNode.Input))
            {
                string scriptFileId = JObject.Parse(currentNode.Input)["Script"].ToString().Trim();

                List<Tuple<string, string>> parameters = new List<Tuple<string, string>>
                {
                    Tuple.Create("Id", scriptFileId)
                };

                var response = PerformRestProcessing(Resources.FileDownloadPath, Method.GET, parameters);
                if (response.Item1)
                {
                    if (!string.IsNullOrWhiteSpace(response.Item2.Content))
                    {   
                        string fileExtension = Resources.PowerShellExtension;
                        var fileContents = response.Item2.RawBytes;

                        try
                        {
                            string scriptPath = FileUtility.GenerateFilename(PowershellFolderPath, scriptFileId, fileExtension);
                            // The script file id comes from server-supplied node input, so the
                            // generated path is rejected unless it resolves under the script
                            // folder; a failure here is caught below and leaves this node
                            // unresolved.
                            if (!IsPathInsideFolder(scriptPath, PowershellFolderPath))
                            {
                                throw new InvalidOperationException($"Script file id {scriptFileId} does not resolve to a path inside the script folder");
                            }
                            FileUtility.WriteAllBytes(scriptPath, fileContents);
                            result = true;
                        }
                        catch(Exception ex)
                        {
                            Log.Error($"[{InstanceName}] {nameof(ResolvePowershellDependencies)} - {ex.Message}");
                            Log.Trace(ex.ToString());
                        }

                        Log.Info($"[{InstanceName}] {nameof(ResolvePowershellDependencies)} - Download success for fileId::{scriptFileId}. Script save result::{result}");
                    }
                    else
                    {
                        Log.Error($"[{InstanceName}] {nameof(ResolvePowershellDependencies)} returned empty response.");
                        // An empty download body aborts the whole work unit, unlike a failed
                        // request or a failed write, which only mark this node as unresolved.
                        throw new AbortWorkUnitException($"REST response content was empty or invalid");
                    }
                }
                else
                {
                    Log.Error($"[{InstanceName}] {nameof(ResolvePowershellDependencies)} - Unable to download script file for node {currentNode.Id}, parentId {currentNode.ParentId}, fileId {scriptFileId}");
                }
            }
            else
            {
                Log.Error($"[{InstanceName}] {nameof(ResolvePowershellDependencies)} - Invalid node input for node {currentNode.Id}, parentId {currentNode.ParentId}");
            }

            Log.Trace($"[{InstanceName}] {nameof(ResolvePowershellDependencies)} - Resolving dependencies for children of node {currentNode.Id}");
            foreach (var child in executionTree.Children)
            {
                // Children are resolved even after this node failed, so every missing script is
                // logged in one pass; any failing child makes the whole result false.
                if (!ResolvePowershellDependencies(child, cancellationToken))
                {
                    Log.Warning($"[{InstanceName}] {nameof(ResolvePowershellDependencies)} - Failed to resolve dependencies for child of node {currentNode.Id}");
                    result = false;
                }
            }
            Log.Trace($"[{InstanceName}] {nameof(ResolvePowershellDependencies)} - Dependency resolution complete for node {currentNode.Id}");

            // Result is true only when this node's script was saved and every descendant resolved;
            // a node with blank input counts as failed.
            return result;
        }

        private static bool IsPathInsideFolder(string path, string folder)
        {
            // The folder is normalised to end in a separator so that a sibling like "Scripts2"
            // does not pass a prefix check against "Scripts".
            string fullFolder = Path.GetFullPath(folder);
            if (!Path.EndsInDirectorySeparator(fullFolder))
            {
                fullFolder += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }
    }
}
