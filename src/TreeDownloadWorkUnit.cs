using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.RestProvider;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Remediation.Agent.Common.Utilities;
using RestSharp;
using System.Threading;

namespace Torritix.Remediation.Agent.Plugin.ExecutionManager
{
    public sealed class TreeDownloadWorkUnit : BaseRestWorkUnit, IWorkUnit
    {
        public TreeDownloadWorkUnit(ILog log, IRemediationRestAdapter restAdapter, CancellationToken cancelProcessingToken, PostProcessRestResponseDelegate processingDelegate)
            : base(nameof(TreeDownloadWorkUnit), log, restAdapter, cancelProcessingToken, processingDelegate)
        {
        }

        public bool PerformProcessing()
        {
            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Begin");
            var response = PerformRestProcessing(
                Resources.DownloadExecutionTreeApiPath,
                Method.GET);
            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - End");
            // Only the REST outcome is returned; the response body is handed to the processing
            // delegate passed to the base class.
            return response.Item1;
        }
    }
}
