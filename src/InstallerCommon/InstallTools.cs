using System;
using System.IO;

namespace InstallerCommon
{
    public static class InstallTools
    {
        /// <summary>
        /// Returns the full path of the folder the install goes to, or an empty string when the
        /// path can't be used, so the caller keeps its previous folder.
        /// </summary>
        public static string ValidateInstallTargetPath(string path)
        {
            if (String.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                return String.Empty;

            // "C:folder" and, on Windows, "\folder" are rooted but still depend on the current
            // drive or folder, so they are not absolute.
            string root = Path.GetPathRoot(path);
            if (root.EndsWith(":") || (Path.DirectorySeparatorChar == '\\' && root.Length == 1))
                return String.Empty;

            // The root of a drive or file system is refused: the product needs a folder of its own.
            string fullPath = Path.GetFullPath(path);
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            if (fullPath.TrimEnd(separators) == Path.GetPathRoot(fullPath).TrimEnd(separators))
                return String.Empty;

            return fullPath;
        }
    }
}
