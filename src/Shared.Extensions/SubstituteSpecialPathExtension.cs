/*
 * Expands a leading placeholder token in a path into a real folder: the running assembly's
 * directory, a caller-supplied configuration folder, or the user's local application data folder.
 * Null or empty input yields an empty string, and paths without a recognised prefix are returned
 * unchanged.
 */
using System;
using System.IO;
using System.Reflection;

namespace Shared.Extensions
{
    public static class SubstituteSpecialPathExtension
    {
        public static string SubstituteSpecialPath(this string path, string applicationConfigurationPath)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            if (path.StartsWith("$(RuntimePath)"))
            {
                string directoryName = Path.GetDirectoryName(Assembly.GetAssembly(typeof(SubstituteSpecialPathExtension))?.Location);
                // A null or empty assembly location leaves no directory here, so the remainder
                // stays relative and GetFullPath resolves it against the current working
                // directory.
                if (directoryName == null)
                {
                    directoryName = string.Empty;
                }

                // Replace removes every occurrence of the token, not just the prefix. A leading
                // separator left after removal is trimmed, so Combine keeps directoryName.
                path = path.Replace("$(RuntimePath)", string.Empty).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // GetFullPath collapses "..", so "$(RuntimePath)/../cfg" becomes the assembly
                // folder's sibling "cfg".
                path = Path.GetFullPath(Path.Combine(directoryName, path));
            }
            else if (path.StartsWith("$(LunaAppDataPath)"))
            {
                path = path.Replace("$(LunaAppDataPath)", string.Empty).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // With no configuration path, the remainder is returned relative.
                if (!string.IsNullOrEmpty(applicationConfigurationPath))
                {
                    path = Path.Combine(applicationConfigurationPath, path);
                }
            }
            else if (path.StartsWith("$(LocalAppData)"))
            {
                path = path.Replace("$(LocalAppData)", string.Empty).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), path);
            }
            return path;
        }
    }
}
