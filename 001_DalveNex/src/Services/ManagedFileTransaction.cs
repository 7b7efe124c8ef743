/*
 * Applies staged file trees to their destination folders as one all-or-nothing step, and resolves
 * managed root paths to physical locations so overlapping roots can be rejected. Apply scans each
 * tree's staged and destination files and rejects case-only path clashes. It then copies every
 * existing destination file into a new temp backup folder, copies staged files over the
 * destination and deletes destination files that are no longer staged. If applying fails, each
 * tree's managed files are deleted and refilled from the backup. The backup is kept and reported
 * when that restore fails, and is removed otherwise. ManagedPathIdentity follows links one path
 * component at a time before comparing roots.
 */
namespace DalveNex.Services;

internal sealed class ManagedFileTransaction
{
    private readonly Action<string, string, bool> _applyCopy;
    private readonly Action<string, string, bool> _restoreCopy;
    private readonly Action<string, bool> _deleteBackup;

    /// <summary>
    /// The public constructor chains through the internal ones, so the apply copy and restore copy
    /// both use File.Copy and backup removal uses a recursive Directory.Delete. Backup copies and
    /// deletions in ApplyStaged always hit the file system directly.
    /// </summary>
    public ManagedFileTransaction()
        : this(static (source, destination, overwrite) =>
        {
            File.Copy(source, destination, overwrite);
        })
    {
    }

    internal ManagedFileTransaction(Action<string, string, bool> applyCopy)
        : this(
            applyCopy,
            static (source, destination, overwrite) => File.Copy(source, destination, overwrite))
    {
    }

    internal ManagedFileTransaction(
        Action<string, string, bool> applyCopy,
        Action<string, string, bool> restoreCopy)
        : this(
            applyCopy,
            restoreCopy,
            static (path, recursive) => Directory.Delete(path, recursive))
    {
    }

    internal ManagedFileTransaction(
        Action<string, string, bool> applyCopy,
        Action<string, string, bool> restoreCopy,
        Action<string, bool> deleteBackup)
    {
        _applyCopy = applyCopy;
        _restoreCopy = restoreCopy;
        _deleteBackup = deleteBackup;
    }

    public void Apply(IReadOnlyList<ManagedFileTree> trees)
    {
        // One snapshot per tree is taken, and ToArray forces every scan to finish before anything
        // is written. The staged root must exist but the destination may not. The index keeps each
        // tree's backups in its own subfolder, so trees that share relative paths do not collide.
        var snapshots = trees
            .Select((tree, index) => new Snapshot(
                tree,
                ManagedFileScanner.Scan(
                    tree.StagedRoot,
                    tree.Extension,
                    requireRoot: true),
                ManagedFileScanner.Scan(
                    tree.DestinationRoot,
                    tree.Extension,
                    requireRoot: false),
                index))
            .ToArray();
        // Runs before the backup folder is created, so a rejected plan leaves nothing on disk.
        ValidateSnapshotCasing(snapshots);

        var backupRoot = Path.Combine(
            Path.GetTempPath(),
            $"dalvenex-backup-{Guid.NewGuid():N}");
        Exception? primaryError = null;
        try
        {
            BackupExisting(snapshots, backupRoot);
            try
            {
                ApplyStaged(snapshots);
            }
            catch (Exception error)
            {
                // Restore runs only when applying fails. A failure inside BackupExisting skips it,
                // because no destination file has been touched at that point.
                var restoreErrors = Restore(snapshots, backupRoot);
                if (restoreErrors.Count > 0)
                {
                    // The original apply error comes first, followed by one error per tree that
                    // failed to roll back. The backup path travels with the exception.
                    throw new ManagedFileRecoveryException(
                        backupRoot,
                        new[] { error }.Concat(restoreErrors));
                }

                // Rollback succeeded, so the original apply error is rethrown unchanged.
                throw;
            }
        }
        catch (Exception error)
        {
            primaryError = error;
        }

        Exception? cleanupError = null;
        try
        {
            // After a failed recovery the backup may be the only copy of the previous files, so it
            // is left in place.
            if (primaryError is not ManagedFileRecoveryException
                && Directory.Exists(backupRoot))
            {
                _deleteBackup(backupRoot, true);
            }
        }
        catch (Exception error)
        {
            cleanupError = error;
        }

        if (primaryError is not null && cleanupError is not null)
        {
            throw new AggregateException(
                "Managed file transaction and backup cleanup both failed.",
                primaryError,
                cleanupError);
        }

        if (primaryError is not null)
        {
            // ExceptionDispatchInfo rethrows while keeping the stack trace the error had when it
            // was first caught.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                .Capture(primaryError)
                .Throw();
        }

        if (cleanupError is not null)
        {
            // A cleanup failure is thrown even when the files were applied successfully.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                .Capture(cleanupError)
                .Throw();
        }
    }

    private static void ValidateSnapshotCasing(IEnumerable<Snapshot> snapshots)
    {
        foreach (var snapshot in snapshots)
        {
            // Keys are compared case-insensitively, so two existing paths that differ only in case
            // make ToDictionary throw.
            var existingByRelativePath = snapshot.Existing.ToDictionary(
                static file => file.RelativePath,
                StringComparer.OrdinalIgnoreCase);
            foreach (var staged in snapshot.Staged)
            {
                // For example, staged "Foo/a.txt" against existing "foo/a.txt" is rejected, while
                // an exact match passes.
                if (existingByRelativePath.TryGetValue(
                        staged.RelativePath,
                        out var existing)
                    && !string.Equals(
                        staged.RelativePath,
                        existing.RelativePath,
                        StringComparison.Ordinal))
                {
                    throw new CliValidationException(
                        "Case-only managed path mismatch: staged '" +
                        $"{staged.RelativePath}' conflicts with existing '" +
                        $"{existing.RelativePath}'.");
                }
            }
        }
    }

    private static void BackupExisting(
        IEnumerable<Snapshot> snapshots,
        string backupRoot)
    {
        // The backup layout is backupRoot/<tree index>/<relative path>, which RestoreSnapshot
        // reads back.
        Directory.CreateDirectory(backupRoot);
        foreach (var snapshot in snapshots)
        {
            foreach (var file in snapshot.Existing)
            {
                var backup = Path.Combine(
                    backupRoot,
                    snapshot.Index.ToString(),
                    file.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                File.Copy(file.FullPath, backup, true);
            }
        }
    }

    private void ApplyStaged(IEnumerable<Snapshot> snapshots)
    {
        foreach (var snapshot in snapshots)
        {
            // With staged {a} and existing {a, b}, a is overwritten and b is deleted. The
            // case-insensitive set matches how existing paths were checked for clashes.
            var desired = snapshot.Staged
                .Select(static file => file.RelativePath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var staged in snapshot.Staged)
            {
                var destination = Path.Combine(
                    snapshot.Tree.DestinationRoot,
                    staged.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                _applyCopy(staged.FullPath, destination, true);
            }

            // Trees are processed in order, so a failure can leave earlier trees fully applied.
            // This is why Restore covers every snapshot.
            foreach (var existing in snapshot.Existing.Where(
                         file => !desired.Contains(file.RelativePath)))
            {
                File.Delete(existing.FullPath);
            }
        }
    }

    private IReadOnlyList<Exception> Restore(
        IEnumerable<Snapshot> snapshots,
        string backupRoot)
    {
        // Every tree is attempted even after one fails, and each failing tree adds a single error.
        var errors = new List<Exception>();
        foreach (var snapshot in snapshots)
        {
            try
            {
                RestoreSnapshot(snapshot, backupRoot);
            }
            catch (Exception error)
            {
                errors.Add(error);
            }
        }

        return errors;
    }

    private void RestoreSnapshot(Snapshot snapshot, string backupRoot)
    {
        var restoreErrors = new List<Exception>();
        // The destination is rescanned, so newly copied staged files are deleted along with the
        // old ones. Per-file errors are collected so one locked file does not stop the rest.
        foreach (var file in ManagedFileScanner.Scan(
                     snapshot.Tree.DestinationRoot,
                     snapshot.Tree.Extension,
                     requireRoot: false))
        {
            try
            {
                File.Delete(file.FullPath);
            }
            catch (Exception error)
            {
                restoreErrors.Add(error);
            }
        }

        // This subfolder exists only if the tree had existing files. Otherwise the destination is
        // simply left with no managed files.
        var backup = Path.Combine(backupRoot, snapshot.Index.ToString());
        if (Directory.Exists(backup))
        {
            foreach (var file in ManagedFileScanner.Scan(
                         backup,
                         snapshot.Tree.Extension,
                         requireRoot: true))
            {
                try
                {
                    var destination = Path.Combine(
                        snapshot.Tree.DestinationRoot,
                        file.RelativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(
                        destination)!);
                    _restoreCopy(file.FullPath, destination, true);
                }
                catch (Exception error)
                {
                    restoreErrors.Add(error);
                }
            }
        }

        if (restoreErrors.Count > 0)
        {
            throw new AggregateException(
                "Managed tree rollback failed: " +
                snapshot.Tree.DestinationRoot,
                restoreErrors);
        }
    }

    private sealed record Snapshot(
        ManagedFileTree Tree,
        IReadOnlyList<ManagedFile> Staged,
        IReadOnlyList<ManagedFile> Existing,
        int Index);
}

internal static class ManagedPathIdentity
{
    /// <summary>
    /// The path is walked one component at a time from its root. Ordinary components are kept, and
    /// links are replaced by their fully resolved target. For example, with C:\a\link\b where link
    /// points to D:\x, the result is D:\x\b.
    /// </summary>
    public static string ResolvePhysicalPath(string path)
    {
        var absolute = Path.GetFullPath(path);
        var root = Path.GetPathRoot(absolute);
        if (string.IsNullOrEmpty(root))
        {
            throw new CliValidationException(
                "Managed root is not an absolute path: " + path);
        }

        var current = root;
        var remainder = absolute[root.Length..];
        var components = remainder.Split(
            new[]
            {
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar,
            },
            StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < components.Length; index++)
        {
            var candidate = Path.Combine(current, components[index]);
            if (!Directory.Exists(candidate) && !File.Exists(candidate))
            {
                // From the first component that does not exist, the rest of the path is appended
                // unchecked.
                for (; index < components.Length; index++)
                {
                    current = Path.Combine(current, components[index]);
                }

                break;
            }

            try
            {
                var attributes = File.GetAttributes(candidate);
                var entry = Directory.Exists(candidate)
                    ? (FileSystemInfo)new DirectoryInfo(candidate)
                    : new FileInfo(candidate);
                // A component counts as plain only if it has no reparse attribute and no link
                // target.
                if ((attributes & FileAttributes.ReparsePoint) == 0
                    && entry.LinkTarget is null)
                {
                    current = candidate;
                    continue;
                }

                // Passing true follows a chain of links to the final target.
                var target = entry.ResolveLinkTarget(true) ??
                    throw new IOException(
                        "Reparse-point target is unavailable.");
                // The recursion also resolves links inside the target's own path. The remaining
                // components are then appended to that target.
                current = ResolvePhysicalPath(target.FullName);
            }
            catch (Exception error) when (
                error is IOException or UnauthorizedAccessException
                    or NotSupportedException)
            {
                // File-system errors are reported as validation errors that name the component
                // which failed.
                throw new CliValidationException(
                    "Unable to resolve managed root component: " + candidate,
                    error);
            }
        }

        return NormalizeRoot(current);
    }

    public static bool IsSameOrAncestor(string possibleAncestor, string path)
    {
        // Paths are compared case-insensitively on every platform.
        if (string.Equals(possibleAncestor, path, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The trailing separator stops "C:\app" from counting as an ancestor of "C:\apple".
        var containingPath = possibleAncestor.EndsWith(
            Path.DirectorySeparatorChar)
            ? possibleAncestor
            : possibleAncestor + Path.DirectorySeparatorChar;
        return path.StartsWith(
            containingPath,
            StringComparison.OrdinalIgnoreCase);
    }

    public static void EnsureRootsAreDisjoint(
        IEnumerable<string> sourceRoots,
        IEnumerable<string> targetRoots)
    {
        // Roots are resolved before comparison, so a link and the folder it points to count as the
        // same location. Error messages still show the configured paths.
        var sources = sourceRoots.Select(
            root => new CanonicalRoot(root, ResolvePhysicalPath(root))).ToArray();
        var targets = targetRoots.Select(
            root => new CanonicalRoot(root, ResolvePhysicalPath(root))).ToArray();
        foreach (var source in sources)
        {
            foreach (var target in targets)
            {
                // Each source is checked against each target in both directions, so nesting either
                // way is rejected.
                if (IsSameOrAncestor(source.PhysicalPath, target.PhysicalPath)
                    || IsSameOrAncestor(target.PhysicalPath, source.PhysicalPath))
                {
                    throw new CliValidationException(
                        $"Managed source and Unity target roots overlap: " +
                        $"'{source.ConfiguredPath}' and " +
                        $"'{target.ConfiguredPath}'.");
                }
            }
        }
    }

    private static string NormalizeRoot(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full)!;
        var trimmed = full.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        // Trailing separators are removed but the root is never cut. For example, "/data/" becomes
        // "/data", while "C:\" would trim to "C:", which is shorter than the root, so "C:\" is
        // returned.
        return trimmed.Length >= root.Length ? trimmed : root;
    }

    private sealed record CanonicalRoot(
        string ConfiguredPath,
        string PhysicalPath);
}
