using System;

namespace Torritix.Remediation.Agent.Common.Exceptions
{
    public class AbortWorkUnitException : Exception
    {
        public AbortWorkUnitException(string message) : base(message)
        {
        }

        public AbortWorkUnitException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
