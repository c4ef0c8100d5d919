using System;
using System.IO;

namespace SeldeVio
{
    internal static partial class ExportRunner
    {
        /// <summary>
        /// Deletes one work directory with everything in it. Returns null when it is gone, or a
        /// message naming the folder and why it could not be deleted.
        /// </summary>
        private static string DeleteWorkDirectory(string directory)
        {
            try
            {
                if (Directory.Exists(directory))
                    Directory.Delete(directory, true);
                lock (WorkDirectories) WorkDirectories.Remove(directory);
                return null;
            }
            catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
            {
                return $"the temporary folder '{directory}' could not be deleted: {problem.Message}";
            }
        }
    }
}
