/*
 * Serializable record types here hold observed memory segments, observed nodes and one re-signing
 * run, and `ProjectArchiveShape` classifies the entry names of a project zip. `Inspect` opens the
 * archive read-only and hands its entry names to `FromEntryNames`. `FromEntryNames` sorts each
 * name into either the protected-id list or the plain-id list, and the constructor then
 * deduplicates and orders both lists. The derived properties answer whether any protected project
 * exists and which project is the only one present. The record classes carry no logic beyond
 * defaults and the computed `ResignFileRecord.Equal`.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EtsReference.Format
{
    [Serializable]
    public sealed class ObservedSegment
    {
        public string AddressSpace { get; set; } = string.Empty;
        public int InterfaceObjectRef { get; set; }
        public int Occurrence { get; set; }
        public int PropertyId { get; set; }
        public long StartAddress { get; set; }
        public long PtrResource { get; set; }
        public long Size { get; set; }
        public byte[] Data { get; set; } = new byte[0];
        /// <summary>
        /// Defaults to null, unlike `Data`, which starts as an empty array, so readers must tell
        /// "no mask" apart from "empty data".
        /// </summary>
        public byte[] Mask { get; set; }
        public string EtsSegmentText { get; set; }
        public string EtsLocationText { get; set; }
    }

    [Serializable]
    public sealed class ObservedNode
    {
        public string XmlType { get; set; }
        public string Xml { get; set; }
        public string EtsType { get; set; } = string.Empty;
        public string EtsFormat { get; set; } = string.Empty;
        public List<string> ErrorHandlers { get; set; } = new List<string>();
        public List<ObservedValue> Properties { get; set; } = new List<ObservedValue>();
        public List<ObservedValue> Runtime { get; set; } = new List<ObservedValue>();
        public bool IsActive { get; set; }
        public string AppliesTo { get; set; }
        public bool SecureOnly { get; set; }
        public string TransformedFrom { get; set; }
    }

    [Serializable]
    public sealed class ResignRecord
    {
        public string ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ProjectGuid { get; set; }
        public bool Protected { get; set; }
        public string ExtractionKeyProvider { get; set; }
        public string OutputKeyProvider { get; set; }
        public string OutputSha256 { get; set; }
        public long OutputLength { get; set; }
        public string SignCall { get; set; }
        public string CheckCall { get; set; }
        public string ZipCall { get; set; }
        public List<ResignDirectoryRecord> Directories { get; set; } = new List<ResignDirectoryRecord>();
        public List<ResignFileRecord> Files { get; set; } = new List<ResignFileRecord>();
    }

    [Serializable]
    public sealed class ResignDirectoryRecord
    {
        public string Name { get; set; } = string.Empty;
        public string Before { get; set; }
        public string After { get; set; }
        public bool Signed { get; set; }
    }

    [Serializable]
    public sealed class ResignFileRecord
    {
        public string Path { get; set; } = string.Empty;
        public string BeforeSha256 { get; set; }
        public string AfterSha256 { get; set; }
        /// <summary>
        /// Is false whenever `BeforeSha256` is null, even if `AfterSha256` is also null. The
        /// comparison is ordinal, so "AB" and "ab" hex digests count as different.
        /// </summary>
        public bool Equal => BeforeSha256 != null && string.Equals(BeforeSha256, AfterSha256, StringComparison.Ordinal);
    }

    public sealed class ProjectArchiveShape
    {
        public ProjectArchiveShape(IEnumerable<string> protectedProjectIds, IEnumerable<string> plainProjectIds)
        {
            // `Distinct` ignores case and keeps the first spelling it meets, and the ordinal sort
            // then puts uppercase before lowercase. For example, input {"P-00ab", "P-00AB",
            // "P-0001"} becomes ["P-0001", "P-00ab"].
            ProtectedProjectIds = protectedProjectIds.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(i => i, StringComparer.Ordinal).ToList();
            PlainProjectIds = plainProjectIds.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(i => i, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Matches only an entry at the archive root whose whole name is "P-", four hex digits and
        /// ".zip". "P-12AB.zip" yields "P-12AB", but "sub/P-12AB.zip" and "P-12AB.ZIP" do not
        /// match.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ProtectedStore = new System.Text.RegularExpressions.Regex("^(P-[0-9A-Fa-f]{4})\\.zip$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Is anchored only at the start, so every entry under a top-level "P-XXXX/" folder
        /// matches. "P-12AB/project.xml" yields "P-12AB", and many such entries add the same id
        /// many times until the constructor collapses them.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex PlainStore = new System.Text.RegularExpressions.Regex("^(P-[0-9A-Fa-f]{4})/", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        public IReadOnlyList<string> ProtectedProjectIds { get; }
        public IReadOnlyList<string> PlainProjectIds { get; }
        public int ProjectCount => ProtectedProjectIds.Count + PlainProjectIds.Count;
        /// <summary>
        /// Is true as soon as any protected id exists, even when plain ids are present as well.
        /// </summary>
        public bool IsProtected => ProtectedProjectIds.Count > 0;
        /// <summary>
        /// Counts entries in both lists, so an id that appears as both protected and plain makes
        /// `ProjectCount` 2 and gives null here.
        /// </summary>
        public string SingleProjectId => ProjectCount == 1 ? ProtectedProjectIds.Concat(PlainProjectIds).Single() : null;

        public static ProjectArchiveShape FromEntryNames(IEnumerable<string> names)
        {
            List<string> protectedIds = new List<string>();
            List<string> plainIds = new List<string>();
            foreach (string name in names)
            {
                // Converting backslashes lets entries stored with Windows separators still match
                // the "/" in `PlainStore`.
                string normalized = name.Replace('\\', '/');
                var isProtected = ProtectedStore.Match(normalized);
                // `continue` makes each entry contribute at most one id, with the protected
                // pattern tried first.
                if (isProtected.Success) { protectedIds.Add(isProtected.Groups[1].Value); continue; }
                var isPlain = PlainStore.Match(normalized);
                if (isPlain.Success) plainIds.Add(isPlain.Groups[1].Value);
            }
            return new ProjectArchiveShape(protectedIds, plainIds);
        }

        public static ProjectArchiveShape Inspect(string path)
        {
            // `FileShare.Read` lets other readers keep the file open. `ToList` reads all entry
            // names before the archive and stream are disposed.
            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read))
                return FromEntryNames(archive.Entries.Select(e => e.FullName).ToList());
        }
    }
}
