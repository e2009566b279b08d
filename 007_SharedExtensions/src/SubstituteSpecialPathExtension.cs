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
                if (directoryName == null)
                {
                    directoryName = string.Empty;
                }

                // Replace removes every occurrence of the token, not just the prefix. A leading
                // separator left after removal would make Combine treat the rest as rooted and
                // drop directoryName.
                path = path.Replace("$(RuntimePath)", string.Empty);
                // GetFullPath resolves ".." segments against the program folder; a null location
                // falls back to an empty base, giving a path relative to the current directory.
                path = Path.GetFullPath(Path.Combine(directoryName, path));
            }
            else if (path.StartsWith("$(LunaAppDataPath)"))
            {
                path = path.Replace("$(LunaAppDataPath)", string.Empty);
                if (!string.IsNullOrEmpty(applicationConfigurationPath))
                {
                    // With no configuration folder, the path keeps only its stripped remainder.
                    path = Path.Combine(applicationConfigurationPath, path);
                }
            }
            else if (path.StartsWith("$(LocalAppData)"))
            {
                path = path.Replace("$(LocalAppData)", string.Empty);
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), path);
            }
            return path;
        }
    }
}
