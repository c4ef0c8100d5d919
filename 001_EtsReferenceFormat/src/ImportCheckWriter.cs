using System;

namespace EtsReference.Format
{
    /// <summary>
    /// The reading of ETS's log that import-check and apply share: one line per entry, and the
    /// notices that only come from hosting ETS in this tool.
    /// </summary>
    public static class ImportCheckWriter
    {
        /// <summary>The text up to its first line break.</summary>
        public static string FirstLine(string text)
        {
            if (text == null)
                return null;
            int newLine = text.IndexOfAny(new[] { '\r', '\n' });
            return newLine < 0 ? text : text.Substring(0, newLine);
        }

        /// <summary>
        /// Why an entry is a known notice of the hosting rather than a finding on the project, or
        /// null when it has to be reviewed.
        /// </summary>
        public static string KnownNoticeReason(EtsLogRecord entry)
        {
            var message = entry?.Message;
            if (message == null)
                return null;
            if (message.IndexOf("dispatcher not to main thread but to managed thread id", StringComparison.Ordinal) >= 0)
                return "ETS runs on a dispatcher thread of the host instead of the main thread of ETS6N.exe; a notice of the hosting, not of the project";
            if (message.StartsWith("Failed to extract ", StringComparison.Ordinal) && message.IndexOf(".zip from container ", StringComparison.Ordinal) > 0)
                return "ETS hosted outside ETS6N.exe logs this for a nested archive of the project container; a notice of the hosting, not of the project";
            return null;
        }
    }
}
