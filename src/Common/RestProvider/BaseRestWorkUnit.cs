using System;
using System.Collections.Generic;
using System.Threading;
using RestSharp;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Helper;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;

namespace Torritix.Remediation.Agent.Common.RestProvider
{
    /// <summary>
    /// Base of the work units that talk to the remediation server through the REST adapter.
    /// </summary>
    public abstract class BaseRestWorkUnit
    {
        public delegate void PostProcessRestResponseDelegate(IRestResponse response);

        protected readonly ILog Log;
        protected readonly string InstanceName;
        protected readonly CancellationToken CancelProcessingToken;
        private readonly IRemediationRestAdapter RestAdapter;
        private readonly PostProcessRestResponseDelegate PerformRestResponsePostProcessing;

        protected BaseRestWorkUnit(string instanceName, ILog log, IRemediationRestAdapter restAdapter, CancellationToken cancelProcessingToken, PostProcessRestResponseDelegate processingDelegate)
        {
            ValidationUtils.ThrowIfArgumentNull(log, nameof(log));
            InstanceName = instanceName;
            Log = log;
            RestAdapter = restAdapter;
            CancelProcessingToken = cancelProcessingToken;
            PerformRestResponsePostProcessing = processingDelegate;
        }

        protected Tuple<bool, IRestResponse> PerformRestProcessing(string resource, Method method, IEnumerable<Tuple<string, string>> parameters = null, string body = null)
        {
            CancelProcessingToken.ThrowIfCancellationRequested();
            ValidationUtils.ThrowIfArgumentNull(RestAdapter, nameof(RestAdapter), "No REST adapter: startup has not completed.");
            Log.Debug($"[{InstanceName}] {method} {resource}");
            IRestResponse response = RestAdapter.Execute(resource, method, parameters, body);
            if (!response.IsSuccessful)
            {
                Log.Error($"[{InstanceName}] {method} {resource} failed: {(int)response.StatusCode} {response.ErrorMessage}");
                return Tuple.Create(false, response);
            }
            PerformRestResponsePostProcessing?.Invoke(response);
            return Tuple.Create(true, response);
        }
    }
}
