/*
 * Writes a value as indented UTF-8 JSON to a uniquely named temporary file beside the target. It
 * flushes that file to disk and then swaps it into place. Readers therefore find either the
 * previous file or the complete new one, never a partial write.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace forever.Goap.Authority;

internal static class AtomicCheckpointFile
{
    public static void Write(string path, object value, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // GetDirectoryName returns null for a root path, which is reported as an error.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Checkpoint directory is missing."));
        // The GUID name keeps concurrent writers apart. CreateNew fails rather than overwrite an
        // existing file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Formatting.Indented));
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the swap, so the renamed file is
                // complete.
                stream.Flush(true);
            }
            // Replace is passed no backup file name, so the old content is discarded.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally
        {
            // After a successful swap the temporary file no longer exists. This cleanup only
            // removes it when serialization, writing or the swap failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
