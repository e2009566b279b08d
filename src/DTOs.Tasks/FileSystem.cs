/*
 * Defines the wire shapes of the file-system tasks. Each class derives from OtaTask for its
 * request fields and nests a Result that hides OtaTask.Result with new. OtaTask's
 * PolymorphicJsonConverter writes and resolves these classes by full type name, so a nested result
 * travels as, for example, "DTOs.Tasks.FileSystem.ReadFileTask+Result". Renaming or moving a class
 * therefore changes the wire format.
 */
using System;
using System.Collections.Generic;

namespace DTOs.Tasks.FileSystem
{
    /// <summary>
    /// Lists a directory down to Depth levels of subdirectories.
    /// </summary>
    public class ListDirectoryContentTask : OtaTask
    {
        public string Path { get; set; }

        public int Depth { get; set; }

        /// <summary>
        /// Result hides OtaTask.Result rather than overriding anything, so a result is told apart
        /// only by the concrete type name the converter writes.
        /// </summary>
        public new class Result : OtaTask.Result
        {
            public Directory Directory { get; set; }

            public string FullPath { get; set; }
        }

        /// <summary>
        /// Directory is recursive: each entry holds its own subdirectories and files, which gives a
        /// tree.
        /// </summary>
        public class Directory
        {
            public string Name { get; set; }

            public bool CanBeExpanded { get; set; }

            public List<Directory> Directories { get; set; }

            public List<File> Files { get; set; }
        }

        public class File
        {
            public string Name { get; set; }

            public DateTime CreationTimeUtc { get; set; }

            public DateTime LastWriteTimeUtc { get; set; }

            public long Size { get; set; }
        }
    }

    /// <summary>
    /// Reads Bytes bytes from Offset; without them the whole file.
    /// </summary>
    public class ReadFileTask : OtaTask
    {
        public string Path { get; set; }

        public long? Offset { get; set; }

        /// <summary>
        /// Bytes is int?, so one read returns at most int.MaxValue bytes, while Offset as long? can
        /// point beyond that range.
        /// </summary>
        public int? Bytes { get; set; }

        public new class Result : OtaTask.Result
        {
            /// <summary>
            /// Newtonsoft.Json writes byte[] as a base64 string, so the JSON carries about four
            /// characters for every three bytes of content.
            /// </summary>
            public byte[] Content { get; set; }

            public string FullPath { get; set; }
        }
    }

    public class WriteFileTask : OtaTask
    {
        public string Path { get; set; }

        public byte[] Content { get; set; }

        public bool Overwrite { get; set; }

        public new class Result : OtaTask.Result
        {
            public string FullPath { get; set; }
        }
    }

    public class CopyFileTask : OtaTask
    {
        public string SourcePath { get; set; }

        public string TargetPath { get; set; }

        public bool Overwrite { get; set; }

        public new class Result : OtaTask.Result
        {
            public string SourceFullPath { get; set; }

            public string TargetFullPath { get; set; }
        }
    }

    public class CopyDirectoryTask : OtaTask
    {
        public string SourcePath { get; set; }

        public string TargetPath { get; set; }

        public bool Overwrite { get; set; }

        public new class Result : OtaTask.Result
        {
            public string SourceFullPath { get; set; }

            public string TargetFullPath { get; set; }
        }
    }

    public class RemoveFileTask : OtaTask
    {
        public string Path { get; set; }

        public new class Result : OtaTask.Result
        {
            public string FullPath { get; set; }
        }
    }

    public class RemoveDirectoryTask : OtaTask
    {
        public string Path { get; set; }

        public new class Result : OtaTask.Result
        {
            public string FullPath { get; set; }
        }
    }
}
