using System.IO;
using NJsonSchema;
using NJsonSchema.Validation;
using Torritix.Remediation.Agent.Common.Interfaces;

namespace Torritix.Remediation.Agent.Common.Utilities
{
    public sealed class JSONSchemaValidator : IJSONSchemaValidator
    {
        // The schemas ship with the plug-in, in this folder beside its assembly.
        private static readonly string ShippedSchemaFolder = Path.Combine(Path.GetDirectoryName(typeof(JSONSchemaValidator).Assembly.Location), "Schemas");

        public void ReadJsonSchema(string schemaName, string schemaFolder, out JsonSchema schema)
        {
            string path = Path.Combine(schemaFolder ?? ShippedSchemaFolder, schemaName + ".json");
            schema = JsonSchema.FromFileAsync(path).GetAwaiter().GetResult();
        }

        public bool ValidateSchema(string json, JsonSchema schema, JsonSchemaValidatorSettings settings)
        {
            return new JsonSchemaValidator(settings).Validate(json, schema).Count == 0;
        }
    }
}
