/*
 * Replaces a file by letting the caller write a temporary sibling, then moving it over the
 * destination only after the write callback returns without throwing.
 */
using System.IO;

namespace DalveNex.Services;

internal static class AtomicFileWriter
{
    public static void Save(string destination, Action<string> writeToTemp)
    {
        var directory = Path.GetDirectoryName(destination);
        if (string.IsNullOrEmpty(directory))
        {
            throw new ArgumentException("Destination path has no directory component.", nameof(destination));
        }
        // Same-directory temp with a dot prefix and GUID, so parallel saves never pick the same
        // name.
        var temp = Path.Combine(directory, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        try
        {
            writeToTemp(temp);
            File.Move(temp, destination, overwrite: true);
        }
        finally
        {
            // The temp file exists here only if writing or moving failed; a failed delete is
            // swallowed so the original exception still propagates.
            if (File.Exists(temp))
            {
                try { File.Delete(temp); } catch (IOException) { }
            }
        }
    }
}
