using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Torritix.Remediation.Agent.Common.DataModels
{
    /// <summary>
    /// One remediation plan: the incident it remediates, its status and its tree of skills.
    /// </summary>
    public class ExecutionTreeDto
    {
        public string IncidentId { get; set; }
        public RemediationStatus RemediationStatus { get; set; }
        public Tree ExecutionTree { get; set; }
    }

    public class Tree
    {
        public Node Node { get; set; }
        public List<Tree> Children { get; set; } = new List<Tree>();
    }

    public class Node
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string ExecutionUnit { get; set; }
        public string Input { get; set; }
        // Recorded by the engine: what the node's skill returned, or why it failed.
        public string Output { get; set; }
        public RemediationStatus Status { get; set; }
    }

    public class ExecutionResult
    {
        public string ExecutedTree { get; set; }
        public RemediationStatus TreeStatus { get; set; }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum RemediationStatus
    {
        Sent,
        Skipped,
        Succeeded,
        Failed
    }
}
