/*
 * Mirrors one directory tree onto another: one method walks both trees together to find the first
 * file name already present in the target, the other copies subdirectories recursively and then
 * files.
 */
namespace OtaClientService.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    public static class DirectoryInfoExtensions
    {
        /// <summary>
        /// Subdirectories are checked before files, and only those already present under the target
        /// are descended; a matching directory alone is no collision. E.g. source/a/x.txt against
        /// an existing target/a/x.txt returns true with target/a/x.txt.
        /// </summary>
        public static bool AnyFilesAlreadyExistIn(this DirectoryInfo source, DirectoryInfo target, out FileInfo existingItem)
        {
           
            foreach (DirectoryInfo directoryInfo in source.EnumerateDirectories())
            {

                DirectoryInfo newDirectory = new DirectoryInfo(Path.Combine(target.FullName, directoryInfo.Name));
                if(newDirectory.Exists)
                {
                    if(AnyFilesAlreadyExistIn(directoryInfo, newDirectory, out existingItem))
                    {
                        return true;
                    }
                }
                
            }
            foreach (FileInfo file in source.EnumerateFiles())
                {

                FileInfo existingFile = new FileInfo(Path.Combine(target.FullName, file.Name));
                if(existingFile.Exists)
                {
                    existingItem = existingFile;
                    return true;
                }
            }
            existingItem = null;
            return false;
        }
        public static void CopyTo(this DirectoryInfo source, DirectoryInfo target, bool overwrite = false)
        {
            if (source.FullName.Equals(target.FullName))
            {
                // Return if we have ourselves as source and target
                return;
            }
            // A subdirectory is skipped when it is the target or one of its ancestors; the
            // appended separator keeps backup2 from matching backup. E.g. source C:\data, target
            // C:\data\backup skips C:\data\backup.
            foreach (DirectoryInfo directoryInfo in source.EnumerateDirectories())
            {
                // The enumeration also returns subdirectories which contain the directory structure
                // we are copying to. This prevents us from recursively copying the same directory
                if (!(target.FullName + Path.DirectorySeparatorChar).StartsWith(directoryInfo.FullName + Path.DirectorySeparatorChar))
                {
                    directoryInfo.CopyTo(target.CreateSubdirectory(directoryInfo.Name), overwrite);
                }
            }
            // Copy all the Files.
            foreach (FileInfo file in source.EnumerateFiles())
            {
                // Only subdirectories are created here, so the top-level target must exist;
                // without overwrite an existing destination file makes File.CopyTo throw.
                file.CopyTo(Path.Combine(target.FullName, file.Name), overwrite);
            }
        }
    }
}
