/*
 * Copies each embedded resource whose name starts with the arena prefix into the folder, naming
 * the file by the rest of the resource name. An existing file is never overwritten; it is compared
 * with the resource, and if it differs its name goes to the conflict callback. A new file is first
 * written under a hidden temporary name and then moved into place.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
namespace BoplReborn.Core
{
    /// <summary>
    /// Installs arena files embedded in the assembly; existing files that differ are reported.
    /// </summary>
    internal static class BundledArenas
    {
        private const string Prefix = "Reborn.BundledArena.";
        internal static void Install(string folder, Action<string> conflict)
        {
            Assembly assembly = typeof(BundledArenas).Assembly;
            Directory.CreateDirectory(folder);
            // Ordinal sorting makes the install order and the conflict-report order the same on
            // every machine.
            foreach (string resource in assembly.GetManifestResourceNames()
                .Where(name => name.StartsWith(Prefix, StringComparison.Ordinal))
                .OrderBy(name => name, StringComparer.Ordinal))
            {
                string name = resource.Substring(Prefix.Length);
                string destination = Path.Combine(folder, name);
                using (Stream input = assembly.GetManifestResourceStream(resource))
                    if (File.Exists(destination))
                    {
                        // Unequal lengths report a conflict without hashing; only files of equal
                        // length are compared by the SHA-256 of both streams.
                        using (FileStream existing = File.OpenRead(destination))
                        using (SHA256 sha = SHA256.Create())
                            if (existing.Length != input.Length ||
                                !sha.ComputeHash(existing).SequenceEqual(sha.ComputeHash(input)))
                                conflict(name);
                    }
                    else
                    {
                        string temporary = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".tmp");
                        try
                        {
                            using (FileStream output = new FileStream(temporary, FileMode.CreateNew,
                                FileAccess.Write, FileShare.None))
                                input.CopyTo(output);
                            // File.Move throws if the destination appeared after the existence
                            // check, and the finally block still removes the temporary file. After
                            // a successful move, File.Delete finds nothing there and does not
                            // throw.
                            File.Move(temporary, destination);
                        }
                        finally { File.Delete(temporary); }
                    }
            }
        }
    }
}
