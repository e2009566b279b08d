/*
 * Declares utility tasks: reading performance indicators, a console beep, unzipping a file and
 * downloading a URL to a target path. As with every OtaTask, each nests a Result hiding
 * OtaTask.Result, and the unzip and download results carry a FullPath.
 */
namespace DTOs.Tasks.Utilities
{
    public class GetPerformanceIndicatorTask : OtaTask
    {
        public new class Result : OtaTask.Result
        {
            public double ProcessTotalSeconds { get; set; }

            /// <summary>
            /// Byte counts are longs, so values beyond the int range fit.
            /// </summary>
            public long UsedRamInBytes { get; set; }

            public long UsedDiskSpaceBytes { get; set; }

            public string OperatingSystemInformation { get; set; }
        }
    }

    /// <summary>
    /// Beeps on the console (Windows only).
    /// </summary>
    public class ConsoleBeepTask : OtaTask
    {
        /// <summary>
        /// Frequency and Duration are uint, so they cannot hold negative values.
        /// </summary>
        public uint Frequency { get; set; }

        public uint Duration { get; set; }

        public new class Result : OtaTask.Result
        {
        }
    }

    public class UnzipFileTask : OtaTask
    {
        public string SourceZipFilePath { get; set; }

        public string TargetDirectoryPath { get; set; }

        public bool Overwrite { get; set; }

        public new class Result : OtaTask.Result
        {
            public string FullPath { get; set; }
        }
    }

    public class DownloadFileTask : OtaTask
    {
        public string Url { get; set; }

        public string TargetPath { get; set; }

        public bool Overwrite { get; set; }

        public new class Result : OtaTask.Result
        {
            public string FullPath { get; set; }
        }
    }
}
