/*
 * Writes UTF-8 text without a byte order mark by writing a uniquely named temp file next to the
 * target and then swapping it into place. The parent directory is created first.
 */
using System.Text;

namespace TvGameLauncher.Core.Services;

/// <summary>Single place for temp + replace UTF-8 text writes.</summary>
public static class AtomicFileWriter
{
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    public static void WriteText(string path, string content)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // The process id plus a GUID keeps concurrent writers, in this process or others, from
        // sharing a temp file.
        var temp = $"{path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temp, content, Utf8NoBom);
        try
        {
            // File.Replace needs an existing destination, so the first write uses File.Move.
            if (File.Exists(path))
                File.Replace(temp, path, null, ignoreMetadataErrors: true);
            else
                File.Move(temp, path);
        }
        catch
        {
            // Fallback for cases where replace/move is not allowed
            try
            {
                // If the swap fails, the temp content is copied over the target and the temp file
                // is deleted either way; an exception from the copy still propagates.
                File.Copy(temp, path, overwrite: true);
            }
            finally
            {
                try { File.Delete(temp); } catch { }
            }
        }
    }
}
