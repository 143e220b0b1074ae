using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lib.Transfer
{
    public record StreamPath(Stream Stream, long Length, int BufferSize);

    /// <param name="Path">The file written.</param>
    /// <param name="IsAppend">Appends to the file instead of replacing it.</param>
    /// <param name="IsKeepOnError">Keeps what was written when the transfer fails or is cancelled.</param>
    public record LocalDiskPath(string Path, bool IsAppend, bool IsKeepOnError);

    public record SourcePath(StreamPath StreamPath);

    public record TargetPath(LocalDiskPath LocalDiskPath);

    public record TransferPath(SourcePath SourcePath, TargetPath TargetPath);

    public class TransferProgressEventArgs : EventArgs
    {
        public long CurrSize { get; init; }

        public long TotalSize { get; init; }
    }

    /// <summary>
    /// Copies the source stream to the file in chunks of the buffer size, creating its folder.
    /// </summary>
    public class SimpleTransfer
    {
        private readonly TransferPath _path;

        public SimpleTransfer(TransferPath path)
        {
            _path = path;
        }

        public event EventHandler<TransferProgressEventArgs> Progress;

        public async Task TransferAsync(CancellationToken token)
        {
            var source = _path.SourcePath.StreamPath;
            var target = _path.TargetPath.LocalDiskPath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target.Path)));
            try
            {
                using var file = new FileStream(target.Path, target.IsAppend ? FileMode.Append : FileMode.Create, FileAccess.Write);
                var buffer = new byte[source.BufferSize];
                long size = 0;
                int count;
                while ((count = await source.Stream.ReadAsync(buffer, token)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, count), token);
                    size += count;
                    Progress?.Invoke(this, new TransferProgressEventArgs {CurrSize = size, TotalSize = source.Length});
                }
            }
            catch when (!target.IsKeepOnError)
            {
                File.Delete(target.Path);
                throw;
            }
        }
    }
}
