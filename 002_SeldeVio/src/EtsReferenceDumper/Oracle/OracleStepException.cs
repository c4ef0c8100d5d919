using System;

namespace EtsReferenceDumper.Oracle
{
    /// <summary>A step of the ETS session cannot go on; the message says what ETS lacked.</summary>
    internal sealed class OracleStepException : Exception
    {
        public OracleStepException(string message)
            : base(message)
        {
        }
    }
}
