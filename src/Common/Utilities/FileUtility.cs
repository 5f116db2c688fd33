using System.IO;
using Torritix.Remediation.Agent.Common.Interfaces;

namespace Torritix.Remediation.Agent.Common.Utilities
{
    public sealed class FileUtility : IFileUtility
    {
        public string GenerateFilename(string folder, string name, string extension) => Path.Combine(folder, name + extension);

        public void WriteAllBytes(string path, byte[] bytes)
        {
            // A new agent has no script folder yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }
    }
}
