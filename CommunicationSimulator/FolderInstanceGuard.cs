using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CommunicationSimulator
{
    /// <summary>The program's folder and its identity, as the separate updater names them (Core.Identity).</summary>
    internal static class FolderInstanceGuard
    {
        internal static string ExecutableDirectory()
        {
            return Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>Upper-case hex SHA-256 of the full folder path, upper-cased, without trailing separators.</summary>
        internal static string FolderIdentity(string root)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant())));
        }
    }
}
