namespace OtaClientService.Extensions
{
    using System;
    using System.IO;
    using System.Threading.Tasks;
    public static class AsyncFileInfoExtensions
    {
        /// <summary>
        /// Creates the file or truncates an existing one, then writes the whole buffer; other
        /// readers may open it meanwhile.
        /// </summary>
        public static async Task WriteBytesAsync(this FileInfo file, byte[] content)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }
            // An empty array is rejected as well as null, so this cannot be used to create an
            // empty file.
            if (content == null || content.Length == 0)
            {
                throw new ArgumentNullException(nameof(content));
            }
            using (FileStream targetStream = new FileStream(file.FullName,
                FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                await targetStream.WriteAsync(content, 0, content.Length);
            }
        }

        public static async Task<byte[]> ReadBytesAsync(this FileInfo file, long? offset = null, int? length = null)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }
            if (!file.Exists)
            {
                throw new ArgumentException($"File {file.FullName} does not exist");
            }
            if (offset.HasValue && offset.Value < 0)
            {
                throw new ArgumentException("The offset may not be smaller then 0");
            }
            if (length.HasValue && length.Value < 0)
            {
                throw new ArgumentException("The length may not be smaller then 0");
            }
            // An offset equal to the file length passes this check and reads nothing.
            if (offset.HasValue && file.Length < offset.Value)
            {
                throw new ArgumentException("The offset may not be larger then the file itself.");
            }

            int bytesRead = 0;
            using (FileStream stream = File.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Without a length the buffer is the full file size even when an offset is given;
                // only the bytes read are returned. Files over int.MaxValue bytes throw
                // OverflowException here.
                byte[] content = new byte[length ?? checked((int)stream.Length)];
                stream.Seek(offset ?? 0, SeekOrigin.Begin);
                int read;
                // Reads repeat until the buffer is full or the stream ends; the returned array is
                // cut to the bytes read, e.g. a read past the end returns only the file's rest.
                while ((read = await stream.ReadAsync(content, bytesRead, (content.Length - bytesRead))) > 0)
                {
                    bytesRead += read;
                }
                Array.Resize(ref content, bytesRead);
                return content;
            }
        }
    }
}
