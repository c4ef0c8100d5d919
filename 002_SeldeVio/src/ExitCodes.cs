/*
 * Declares three groups of named values: integer exit codes, internal states of ETS support, and
 * the public reasons an export can fail.
 */
using System.IO.Compression;
using System.Security;
using System.Xml.XPath;
using EtsReference.Format;

namespace SeldeVio
{
    /// <summary>
    /// The constants are distinct, running 0 through 6, with Success as zero.
    /// </summary>
    internal static class ExitCodes
    {
        public const int Success = 0;
        public const int Failed = 1;
        public const int UsageError = 2;
        public const int EtsUnavailable = 3;
        public const int CleanupFailed = 4;
        public const int PasswordProblem = 5;
        public const int NoCertificate = 6;
    }

    internal enum EtsSupport
    {
        Tested,
        Untested,
        Unsupported,
        NotFound,
        Incomplete,
    }

    /// <summary>Why an export failed.</summary>
    public enum FailureKind
    {
        /// <summary>
        /// None is listed first, so it is the zero default of a FailureKind.
        /// </summary>
        None,
        Failed,
        InvalidInput,
        EtsUnavailable,
        PasswordRequired,
        PasswordWrong,
        LicenceLimit,
        DevicesDropped,
        SignatureCheckFailed,
        TopologyIncomplete,
    }
}
