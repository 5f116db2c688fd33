using System;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Helper;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.RestProvider;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapters;
using Torritix.Remediation.Agent.Common.Utilities;
using Newtonsoft.Json;
using RestSharp;
using Torritix.Remediation.Agent.Common;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Torritix.Remediation.Agent.Plugin.ExecutionManager
{
    /// <summary>
    /// Uploads one finished execution tree result and hands the server's reply to an optional
    /// handler.
    /// </summary>
    public sealed class TreeResultUploadWorkUnit : BaseRestWorkUnit, IWorkUnit
    {
        public delegate void PostProcessTreeResultUploadDelegate(ExecutionTreeDto treeResult, string responseContent);

        private readonly ExecutionTreeDto TreeResult;

        private readonly PostProcessTreeResultUploadDelegate PerformTreeResultUploadPostProcessing;

        public TreeResultUploadWorkUnit(ILog log,
            IRemediationRestAdapter restAdapter,
            CancellationToken cancelProcessingToken,
            PostProcessTreeResultUploadDelegate processingDelegate,
            ExecutionTreeDto treeResult) :
            base(nameof(TreeResultUploadWorkUnit), log,
            restAdapter, cancelProcessingToken, null)
        {
            // Only the tree result is checked for null; a null processing delegate is accepted.
            ValidationUtils.ThrowIfArgumentNull(treeResult, nameof(treeResult), null);
            this.PerformTreeResultUploadPostProcessing = processingDelegate;
            this.TreeResult = treeResult;
        }

        public bool PerformProcessing()
        {
            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Begin");

            bool isSuccess = false;
            string body = JsonConvert.SerializeObject(TreeResult);
            // When the run is still marked Sent, the RemediationStatus property is dropped from the
            // JSON, so the server receives no status field at all rather than Sent; any other
            // status, such as Skipped or the tree's outcome, is kept.
            // Round-tripping through a JObject keeps every other property exactly as serialized.
            if (TreeResult.RemediationStatus == RemediationStatus.Sent)
            {
                JObject json = (JObject)JsonConvert.DeserializeObject(body);
                // Property(...) is looked up by the C# member name, so this relies on the
                // serializer emitting RemediationStatus under that exact name.
                json.Property(nameof(ExecutionTreeDto.RemediationStatus)).Remove();
                body = JsonConvert.SerializeObject(json);
            }
            Tuple<bool, IRestResponse> response = PerformRestProcessing(Resources.UpdateExecutionTreeApiPath, Method.POST, null, body);
            if (response.Item1)
            {
                // A successful call with empty content is not treated as a plain failure; it
                // aborts the work unit by throwing, while a failed call only logs and returns
                // false.
                if (!string.IsNullOrEmpty(response.Item2.Content))
                {
                    Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Tree result upload indicated success");

                    // The follow-up handler is optional; a null delegate skips post-processing.
                    if (null != PerformTreeResultUploadPostProcessing)
                    {
                        // Failures in the follow-up handler are logged and swallowed, so the
                        // upload still counts as successful.
                        try
                        {
                            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Calling into post-processing...");
                            this.PerformTreeResultUploadPostProcessing(TreeResult, response.Item2.Content);
                            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Post-processing succeeded...");
                        }
                        catch(Exception ex)
                        {
                            Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} - {ex.Message}");
                            Log.Trace(ex.ToString());
                        }
                    }

                    Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Tree result after server post-processing:\n{response.Item2.Content}");

                    isSuccess = true;
                }
                else
                {
                    Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} returned empty response.");
                    throw new AbortWorkUnitException("REST response content was empty or invalid");
                }
            }
            else
            {
                Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} - Unable to upload tree execution result for {TreeResult.IncidentId}");
            }

            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - End");

            return isSuccess;
        }
    }
}
