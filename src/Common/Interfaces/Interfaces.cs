using System;
using NJsonSchema;
using NJsonSchema.Validation;

namespace Torritix.Remediation.Agent.Common.Interfaces
{
    public interface IExecutionManager
    {
        void ScheduleRemediationTreeDownload(uint delayInMinutes);
    }

    public interface IWorkUnit
    {
        bool PerformProcessing();
    }

    public interface IWorkUnitProcessor : IDisposable
    {
        void AddWorkUnitToQueue(IWorkUnit workUnit);
        void ClearQueue();
    }

    public interface IFileUtility
    {
        string GenerateFilename(string folder, string name, string extension);
        void WriteAllBytes(string path, byte[] bytes);
    }

    public interface IJSONSchemaValidator
    {
        /// <summary>Reads the schema named <paramref name="schemaName"/> from
        /// <paramref name="schemaFolder"/>, or from the schemas shipped with the plug-in when null.</summary>
        void ReadJsonSchema(string schemaName, string schemaFolder, out JsonSchema schema);

        /// <summary>Validates <paramref name="json"/>; null settings mean NJsonSchema's defaults.</summary>
        bool ValidateSchema(string json, JsonSchema schema, JsonSchemaValidatorSettings settings);
    }
}
