using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EtsReference.Format
{
    /// <summary>
    /// SHA-256 of artifacts and the package hash of checksums.md.
    /// </summary>
    public static class Hashing
    {
        /// <summary>
        /// SHA-256 of the given bytes as lower-case hex.
        /// </summary>
        public static string Sha256(byte[] content)
        {
            // A new SHA256 instance is created on every call, so the method holds no shared state
            // between callers.
            using (SHA256 sha = SHA256.Create())
            {
                // ToLowerInvariant makes the result lower-case whatever case CanonicalJson.Hex
                // returns, so the hashes compare as plain strings.
                return CanonicalJson.Hex(sha.ComputeHash(content)).ToLowerInvariant();
            }
        }

        /// <summary>
        /// SHA-256 of file contents as lower-case hex, streamed from disk.
        /// </summary>
        public static string Sha256File(string path)
        {
            // Reads the file as a stream, so large images are hashed without loading them whole
            // into memory.
            using (SHA256 sha = SHA256.Create())
            using (FileStream file = File.OpenRead(path))
            {
                return CanonicalJson.Hex(sha.ComputeHash(file)).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Package hash: SHA-256 over name + "\n" followed by the SHA-256 of the content of every package
        /// file except the manifest, ordered by name (checksums.md).
        /// </summary>
        public static string PackageHash(IEnumerable<KeyValuePair<string, byte[]>> artifacts, string manifestPath)
        {
            // One SHA256 instance hashes every file and then the buffer. ComputeHash resets it on
            // each call, so reusing it gives the same results as fresh instances.
            using (SHA256 sha = SHA256.Create())
            using (MemoryStream buffer = new MemoryStream())
            {
                // The manifest is left out because it carries this hash itself. Ordinal ordering
                // by name keeps the result independent of culture and of the order of the input.
                // If two entries have the same name, both are hashed.
                foreach (KeyValuePair<string, byte[]> artifact in artifacts
                    .Where(pair => !string.Equals(pair.Key, manifestPath, StringComparison.Ordinal))
                    .OrderBy(pair => pair.Key, StringComparer.Ordinal))
                {
                    // Each record is the UTF-8 name, a newline, then the 32 raw hash bytes. For
                    // files "a.bin" and "b.bin", the buffer is 6+32+6+32 = 76 bytes. The fixed
                    // hash length is what keeps records apart without a separator after the hash.
                    byte[] name = Encoding.UTF8.GetBytes(artifact.Key + "\n");
                    buffer.Write(name, 0, name.Length);
                    byte[] hash = sha.ComputeHash(artifact.Value);
                    buffer.Write(hash, 0, hash.Length);
                }

                // An empty or manifest-only package hashes the empty buffer, so the result is
                // still defined.
                return CanonicalJson.Hex(sha.ComputeHash(buffer.ToArray())).ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Result of an import-check run, written as <c>import-check.json</c>.
    /// </summary>
    public sealed class ImportCheckResult
    {
        /// <summary>
        /// True when the project was imported and opened — what "ok" means in import-check.json.
        /// </summary>
        public bool Ok { get; set; }

        /// <summary>
        /// The project as ETS reports it: P-XXXX, guid, project name, devices and group addresses.
        /// </summary>
        public string Summary { get; set; } = string.Empty;

        /// <summary>
        /// Suspicious ETS messages recorded during import and open (log4net WARN, ERROR and FATAL).
        /// </summary>
        public List<string> Findings { get; set; } = new List<string>();

        /// <summary>
        /// Known notices as key/value pairs.
        /// </summary>
        public List<KeyValuePair<string, string>> KnownNotices { get; set; } = new List<KeyValuePair<string, string>>();
    }
}
