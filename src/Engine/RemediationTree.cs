using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lamar;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Skills;

namespace Torritix.Remediation.Engine
{
    public interface IRemediationTree
    {
        string InputTree { get; set; }
        string ExecutedTree { get; }
        string TreeStatus { get; }
        Task ExecuteAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Runs a plan's tree: each node with the skill of its execution unit, and a node's children,
    /// in order, only once it has succeeded.
    /// </summary>
    public sealed class RemediationTree : IRemediationTree
    {
        private readonly IReadOnlyList<ISkill> _skills;
        private readonly ILog _log;

        public RemediationTree(IReadOnlyList<ISkill> skills, ILog log)
        {
            _skills = skills;
            _log = log;
        }

        public string InputTree { get; set; }
        public string ExecutedTree { get; private set; }
        public string TreeStatus { get; private set; }

        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var treeDto = JsonConvert.DeserializeObject<ExecutionTreeDto>(InputTree);
            bool succeeded = await ExecuteNodeAsync(treeDto.ExecutionTree, cancellationToken);
            ExecutedTree = JsonConvert.SerializeObject(treeDto);
            TreeStatus = (succeeded ? RemediationStatus.Succeeded : RemediationStatus.Failed).ToString();
        }

        // True when this node and every node below it succeeded.
        private async Task<bool> ExecuteNodeAsync(Tree tree, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var node = tree.Node;
            var skill = _skills.FirstOrDefault(s => string.Equals(s.SkillType.ToString(), node.ExecutionUnit, StringComparison.OrdinalIgnoreCase));
            try
            {
                if (skill == null)
                {
                    throw new InvalidOperationException($"No skill runs execution unit {node.ExecutionUnit}");
                }
                node.Output = await skill.ExecuteAsync(node.Input, cancellationToken);
                node.Status = RemediationStatus.Succeeded;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                _log.Error($"{nameof(RemediationTree)} - Node {node.Id} failed: {ex.Message}");
                node.Output = ex.Message;
                node.Status = RemediationStatus.Failed;
                return false;
            }

            bool succeeded = true;
            foreach (var child in tree.Children)
            {
                succeeded &= await ExecuteNodeAsync(child, cancellationToken);
            }
            return succeeded;
        }
    }

    public static class RemediationEngineContainer
    {
        public static IContainer GetContainer()
        {
            return new Container(registry =>
            {
                registry.For<IRemediationTree>().Use<RemediationTree>();
                registry.Injectable<IAgent>();
                registry.Injectable<ILog>();
                registry.Injectable<IReadOnlyList<ISkill>>();
            });
        }
    }
}
