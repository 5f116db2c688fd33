using System;
using System.Collections.Generic;
using RestSharp;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;

namespace Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces
{
    public interface IRemediationRestAdapter
    {
        IRestResponse Execute(string resource, Method method, IEnumerable<Tuple<string, string>> parameters = null, string body = null);
    }
}

namespace Torritix.Remediation.Agent.Common.RestProvider.RestAdapters
{
    /// <summary>
    /// Sends the plug-in's requests to the remediation server at the base address it is given.
    /// </summary>
    public sealed class RemediationRestAdapter : IRemediationRestAdapter
    {
        private readonly RestClient _client;

        public RemediationRestAdapter(string baseUrl)
        {
            _client = new RestClient(baseUrl);
        }

        public IRestResponse Execute(string resource, Method method, IEnumerable<Tuple<string, string>> parameters = null, string body = null)
        {
            var request = new RestRequest(resource, method);
            foreach (var parameter in parameters ?? new List<Tuple<string, string>>())
            {
                request.AddQueryParameter(parameter.Item1, parameter.Item2);
            }
            if (body != null)
            {
                request.AddParameter("application/json", body, ParameterType.RequestBody);
            }
            return _client.Execute(request);
        }
    }
}
