using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;
using Lamar;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Common;

namespace Torritix.Remediation.Skills
{
    public enum SkillType
    {
        Powershell
    }

    public interface ISkill
    {
        SkillType SkillType { get; }

        /// <summary>Runs a node's input and returns its output; a failure is thrown.</summary>
        Task<string> ExecuteAsync(string input, CancellationToken cancellationToken);
    }

    public class SkillSettings
    {
        public ILog log { get; set; }
        public string PowerShellFolderPath { get; set; }
    }

    /// <summary>
    /// Runs the saved script that a node's input names, <c>{"Script": "&lt;id&gt;"}</c>, in-process.
    /// </summary>
    public sealed class PowershellSkill : ISkill
    {
        private readonly SkillSettings _settings;

        public PowershellSkill(SkillSettings settings)
        {
            _settings = settings;
        }

        public SkillType SkillType => SkillType.Powershell;

        public async Task<string> ExecuteAsync(string input, CancellationToken cancellationToken)
        {
            string scriptId = JObject.Parse(input)["Script"].ToString().Trim();
            string scriptPath = Path.Combine(_settings.PowerShellFolderPath, scriptId + ".ps1");
            _settings.log?.Debug($"{nameof(PowershellSkill)} - Running {scriptPath}");
            using (var powerShell = PowerShell.Create())
            using (cancellationToken.Register(() => powerShell.Stop()))
            {
                var output = await powerShell.AddCommand(scriptPath).InvokeAsync();
                if (powerShell.HadErrors)
                {
                    throw new InvalidOperationException(string.Join(Environment.NewLine, powerShell.Streams.Error));
                }
                return string.Join(Environment.NewLine, output.Select(item => item.ToString()));
            }
        }
    }

    public static class SkillsContainer
    {
        public static IContainer GetContainer()
        {
            return new Container(registry =>
            {
                registry.For<ISkill>().Add<PowershellSkill>();
                registry.Injectable<SkillSettings>();
            });
        }
    }
}
