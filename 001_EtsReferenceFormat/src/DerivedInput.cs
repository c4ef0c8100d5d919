namespace EtsReference.Format;

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

/// <summary>
/// The exact decrypted ETS project of one opened <c>.knxproj</c>, packaged as ordinary
/// unprotected ZIP. ETS derives both the encryption and the hash keys from the project
/// password (<c>Knx.Ets.Common.Security.KeyProviderHelper.GetKeyProvidersForPassword</c>) and
/// expands the nested <c>P-nnnn.zip</c> with <c>Knx.Ets.Common.Security.EtsZipExtractor</c>,
/// so <c>TempFolder/P-nnnn/</c> holds the decrypted comparison input. The archive is local
/// diagnostic material: the repository stores only this manifest and its hash.
/// </summary>
public static class DerivedInput
{
    public const string Role = "derivedProject";
    public const string Kind = "ets-decrypted-local-comparison-input";
    public const string Method = "Knx.Ets.Common.Security.KeyProviderHelper.GetKeyProvidersForPassword(password) -> Knx.Ets.ViewModel.Application.Wizards.ImportWizard.IProjectConversionService.ExtractProtectedProjectExportToTemporaryDirectory(project, keyProviders, TempFolder) (Knx.Ets.Common.Security.EtsZipExtractor.Extract: ETS decrypts the nested P-nnnn.zip into P-nnnn/) -> every extracted file copied unchanged into an unprotected ZIP archive (ordinal entry order, fixed time stamp) by EtsReferenceDumper";

    /// <summary>Fixed entry time stamp so two writings of the same extraction are byte-identical.</summary>
    public static readonly DateTimeOffset EntryTimestamp = new(1980, 1, 2, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Creates the archive for every file of the ETS extraction directory <paramref name="sourceDirectory"/>
    /// at <paramref name="targetFile"/> (entry name is the path relative to the extraction directory, ordinal order).
    /// The archive may not be written below the extraction directory itself.
    /// </summary>
    public static DerivedInputRecord WriteArchive(string sourceDirectory, string targetFile)
    {
        if (sourceDirectory == null)
        {
            throw new ArgumentNullException(nameof(sourceDirectory));
        }

        if (targetFile == null)
        {
            throw new ArgumentNullException(nameof(targetFile));
        }

        // Trailing separators are trimmed so the prefix check and the Substring(root.Length + 1)
        // below each see exactly one separator after the root.
        var root = Path.GetFullPath(sourceDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException($"the ETS extraction directory '{root}' does not exist");
        }

        var target = Path.GetFullPath(targetFile);
        // The separator is appended so a sibling such as "P-0001b" does not count as inside
        // "P-0001". Case is ignored so that paths differing only in case are still caught as
        // inside.
        if (target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("the derived archive must not be written into the extraction directory", nameof(targetFile));
        }

        // Entry names are normalised to '/' and sorted ordinally, so the archive does not depend
        // on enumeration order or the platform's separator.
        var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(file => (
                Name: file.Substring(root.Length + 1)
                    .Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/'),
                File: file))
            .OrderBy(entry => entry.Name, StringComparer.Ordinal)
            .ToList();
        // An empty extraction is rejected so no manifest ever records an archive without entries.
        if (files.Count == 0)
        {
            throw new InvalidOperationException($"ETS extracted no file into '{root}'");
        }

        var record = new DerivedInputRecord
        {
            FileName = Path.GetFileName(target),
            Method = Method,
        };
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The archive is first built under a ".partial" name, so the target only ever holds a
        // completed archive. A leftover partial is removed because CreateNew refuses an existing
        // file.
        var partial = target + ".partial";
        if (File.Exists(partial))
        {
            File.Delete(partial);
        }

        try
        {
            using (var stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: false))
            {
                foreach (var (name, file) in files)
                {
                    var bytes = File.ReadAllBytes(file);
                    var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
                    entry.LastWriteTime = EntryTimestamp;
                    using (var entryStream = entry.Open())
                    {
                        entryStream.Write(bytes, 0, bytes.Length);
                    }

                    record.Entries.Add(new DerivedEntryRecord
                    {
                        Path = name,
                        Sha256 = Hashing.Sha256(bytes),
                        Length = bytes.Length,
                    });
                }
            }

            // File.Move without overwrite throws when the target exists, so the previous archive
            // is deleted just before the move.
            if (File.Exists(target))
            {
                File.Delete(target);
            }

            File.Move(partial, target);
        }
        catch
        {
            // On any failure the partial file is removed and the exception rethrown.
            if (File.Exists(partial))
            {
                File.Delete(partial);
            }

            throw;
        }

        // Hash and length are taken from the moved file, i.e. the final bytes including the ZIP
        // directory.
        record.Sha256 = Hashing.Sha256File(target);
        record.Length = new FileInfo(target).Length;
        return record;
    }

    /// <summary>
    /// The git working tree containing <paramref name="path"/>, or <c>null</c> when none could be found
    /// (then no track can be attested: the decrypted input may live anywhere untracked).
    /// </summary>
    public static string? FindGitWorkTree(string path)
    {
        if (path == null)
        {
            throw new ArgumentNullException(nameof(path));
        }

        string? directory = Path.GetFullPath(path);
        // The path may name a file that does not exist yet, so the search starts at its parent.
        if (!Directory.Exists(directory))
        {
            directory = Path.GetDirectoryName(directory);
        }

        // GetDirectoryName returns null at the file system root, which ends the walk.
        while (!string.IsNullOrEmpty(directory))
        {
            // ".git" is checked as a file as well, because git worktrees and submodules use a file
            // there.
            if (Directory.Exists(Path.Combine(directory, ".git")) || File.Exists(Path.Combine(directory, ".git")))
            {
                return directory;
            }

            directory = Path.GetDirectoryName(directory);
        }

        return null;
    }

    /// <summary>
    /// Writing guard of the decrypted comparison input. <c>null</c> when the target folder may
    /// receive it, otherwise the reason to refuse.
    /// </summary>
    public static string? ValidateTarget(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "--derived-project-out needs a file name";
        }

        if (!string.Equals(Path.GetExtension(path), ".knxproj", StringComparison.OrdinalIgnoreCase))
        {
            return "--derived-project-out must name a .knxproj file";
        }

        if (FindGitWorkTree(path) is { } tree)
        {
            return $"--derived-project-out '{path}' is inside the git working tree '{tree}'; decrypted project data must stay outside every repository (use a temporary directory)";
        }

        return null;
    }
}
