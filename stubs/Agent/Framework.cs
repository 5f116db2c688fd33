// Stand-in for the agent framework that loads plug-ins (a host program, not rebuilt here): only the
// members that the plug-in uses, plus an agent that prints its loggers' lines to the console.
using System;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework
{
    public abstract class BaseAgentPlugin
    {
        protected BaseAgentPlugin(IAgent agent, string logId)
        {
            Log = agent.CreateLogger(logId, GetType());
        }

        protected ILog Log { get; }

        public abstract AgentPluginInfo GetAgentPluginInfo();

        protected abstract void OnPluginStarting();

        protected abstract void OnPluginStopping();

        public void Start() => OnPluginStarting();

        public void Stop() => OnPluginStopping();
    }

    public sealed class ConsoleAgent : IAgent
    {
        public ConsoleAgent(string agentDataDirectory)
        {
            AgentDataDirectory = agentDataDirectory;
        }

        public string AgentDataDirectory { get; }

        public ILog CreateLogger(string logId, Type type) => new ConsoleLog(logId);

        private sealed class ConsoleLog : ILog
        {
            private readonly string _logId;

            public ConsoleLog(string logId) => _logId = logId;

            private void Write(string level, string text) => Console.WriteLine($"{level} [{_logId}] {text}");

            public void Debug(string message) => Write("DEBUG", message);
            public void Info(string message) => Write("INFO", message);
            public void Warning(string message) => Write("WARN", message);
            public void Error(string message) => Write("ERROR", message);
            public void Fatal(string message) => Write("FATAL", message);
            public void Trace(string message) => Write("TRACE", message);
            public void Trace(Exception exception) => Write("TRACE", exception.ToString());
        }
    }
}

namespace Torritix.Client.Framework.Common
{
    public interface ILog
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void Fatal(string message);
        void Trace(string message);
        void Trace(Exception exception);
    }

    public sealed class AgentPluginInfo
    {
        public Guid PluginGuid { get; set; }
        public string PluginName { get; set; }
        public string PluginDescription { get; set; }
        public string PluginVersion { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string guid, string name)
        {
            Guid = guid;
            Name = name;
        }

        public string Guid { get; }
        public string Name { get; }
        public string Version { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.InterAgentMessaging
{
    public sealed class StartupCompletedEventArgs : EventArgs
    {
        public object RestAdapter { get; set; }
    }
}

namespace Torritix.Client.Framework.Helper
{
    public static class ValidationUtils
    {
        public static void ThrowIfArgumentNull(object value, string name, string message = null)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name, message ?? "Value cannot be null.");
            }
        }

        public static void ThrowIfNullOrEmptyString(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("Value cannot be null or empty.", name);
            }
        }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
        string AgentDataDirectory { get; }

        ILog CreateLogger(string logId, Type type);
    }

    public interface IAwaitStartup
    {
        void OnStartupComplete(object sender, Torritix.Client.Framework.Common.InterAgentMessaging.StartupCompletedEventArgs e);
    }
}
