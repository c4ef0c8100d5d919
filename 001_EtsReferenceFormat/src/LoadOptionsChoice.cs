using System;
using System.Collections.Generic;
using System.Linq;

namespace EtsReference.Format
{
    /// <summary>
    /// The --load-options vocabulary of the dumper (research/ets6/PARTIAL_AND_SECURE_IMAGES.md): each
    /// name with the LoadDeviceOptions value passed to DeviceImage.CreateImage.
    /// </summary>
    public static class LoadOptionsChoice
    {
        private static readonly (string Name, int Value, string Meaning)[] Choices =
        {
            ("full", 0xFF, "LoadApplicationProgram 0xFF: the full download; the package is byte-identical to a run without the option"),
            ("parameters", 0x01, "PartialLoadParameters 0x01: ETS's partial image of the parameters"),
            ("group", 0x02, "PartialLoadGroupCommunication 0x02: ETS's partial image of the group communication"),
            ("parameters,group", 0x03, "PartialLoadParameters and PartialLoadGroupCommunication 0x03: ETS's partial image of both"),
            ("prefer-partial", 0x7F, "0x7F: 0xFF without QueryLoadFullApplicationProgram, what ETS's partial path for PreferPartialDownloadIfApplicationLoaded leaves"),
        };

        /// <summary>The accepted names, in the order of the usage.</summary>
        public static IReadOnlyList<string> Names { get; } = Choices.Select(c => c.Name).ToArray();

        /// <summary>Names match ordinally, so "Full" is not known.</summary>
        public static bool IsKnown(string name) => Find(name) != null;

        /// <summary>The LoadDeviceOptions byte of a known name.</summary>
        public static int ValueOf(string name) =>
            Find(name)?.Value ?? throw new ArgumentException("unknown --load-options value", nameof(name));

        /// <summary>Every known name but full is a partial download; null or an unknown name is not.</summary>
        public static bool IsPartial(string name) => IsKnown(name) && name != "full";

        /// <summary>What the value makes ETS do; null for an unknown name.</summary>
        public static string MeaningOf(string name) => Find(name)?.Meaning;

        private static (string Name, int Value, string Meaning)? Find(string name) =>
            Choices.Where(c => string.Equals(c.Name, name, StringComparison.Ordinal)).Cast<(string, int, string)?>().FirstOrDefault();
    }
}
