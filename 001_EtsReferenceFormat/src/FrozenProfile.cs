using System.Collections.Generic;

namespace EtsReference.Format
{
    /// <summary>
    /// The frozen reference profile knx-systemb-07b0-tp1-full for MV-07B0 devices.
    /// </summary>
    public static class FrozenProfile
    {
        /// <summary>
        /// This is the profile id recorded for MV-07B0 devices; it is the same text used in Usage.
        /// </summary>
        public const string Id = "knx-systemb-07b0-tp1-full";

        /// <summary>
        /// Mask version that selects this profile.
        /// </summary>
        public const string MaskVersionId = "MV-07B0";

        /// <summary>
        /// Violations of the frozen profile by the observed device; empty when the device is accepted.
        /// </summary>
        public static List<string> Violations(EtsObservation observation) => ReferenceProfiles.SystemB.Violations(observation);
    }
}
