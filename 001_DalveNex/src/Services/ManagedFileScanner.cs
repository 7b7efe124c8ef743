/*
 * Walks a directory tree with an explicit stack, collecting files of one extension as absolute
 * paths plus slash-separated relative paths, returned sorted ordinally. Any reparse point,
 * including the root itself, aborts the scan.
 */
namespace DalveNex.Services;

internal static class ManagedFileScanner
{
    public static IReadOnlyList<ManagedFile> Scan(string root, string extension, bool requireRoot)
    {
        if (!Directory.Exists(root))
        {
            // A missing root yields an empty list only when requireRoot is false.
            if (requireRoot) throw new CliValidationException($"Managed directory does not exist: {root}");
            return Array.Empty<ManagedFile>();
        }
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
        {
            throw new CliValidationException($"Reparse points are not allowed: {root}");
        }
        var files = new List<ManagedFile>();
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            foreach (var entry in Directory.EnumerateFileSystemEntries(current))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new CliValidationException($"Reparse points are not allowed: {entry}");
                }
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    stack.Push(entry);
                }
                else if (string.Equals(Path.GetExtension(entry), extension, StringComparison.OrdinalIgnoreCase))
                {
                    // On Windows, root\A\b.cs becomes "A/b.cs", giving a separator-independent
                    // key.
                    var relative = Path.GetRelativePath(root, entry).Replace(Path.DirectorySeparatorChar, '/');
                    files.Add(new ManagedFile(entry, relative));
                }
            }
        }
        // Names like "A/x.cs" and "a/x.cs" can coexist on case-sensitive filesystems but are
        // rejected here.
        ValidateUniqueRelativePaths(files.Select(file => file.RelativePath));
        // Sorting makes the result independent of enumeration order.
        return files.OrderBy(file => file.RelativePath, StringComparer.Ordinal).ToArray();
    }

    public static void ValidateUniqueRelativePaths(IEnumerable<string> relativePaths)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in relativePaths)
        {
            if (!seen.Add(path)) throw new CliValidationException($"Case-insensitive generated path collision: {path}");
        }
    }
}
