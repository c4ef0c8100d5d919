using System;
using System.IO;
using EtsReference.Format;

namespace ChangeSetExample
{
    /// <summary>
    /// Reads the change-set file named on the command line and prints each operation with its
    /// target and parse error, or the reader's error.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ChangeSetExample.exe <change-set.json>");
                return 2;
            }
            ChangeSet changes;
            try
            {
                changes = ChangeSetReader.Read(File.ReadAllBytes(args[0]));
            }
            catch (ChangeSetException error)
            {
                Console.WriteLine("not read: " + error.Message);
                return 1;
            }
            Console.WriteLine("format: " + (changes.Format ?? "-") + ", project SHA-256: " + (changes.ProjectSha256 ?? "-"));
            foreach (var operation in changes.Operations)
                Console.WriteLine(operation.Index + " " + (operation.Id ?? "-") + " " + operation.Op + " [" + operation.Target + "]"
                                  + (operation.ParseError == null ? string.Empty : " error: " + operation.ParseError));
            foreach (var note in changes.Notes)
                Console.WriteLine("note: " + note);
            foreach (var member in changes.IgnoredMembers)
                Console.WriteLine("ignored: " + member);
            return 0;
        }
    }
}
