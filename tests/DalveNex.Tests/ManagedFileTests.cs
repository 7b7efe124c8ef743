/*
 * Covers three managed-file helpers: ManagedFileTransaction putting a destination back after a
 * failed copy, ManagedRootLockManager timing out while another holder keeps the same root, and
 * ManagedPathIdentity rejecting overlapping roots. The transaction test injects the copy delegate
 * so the second copy can fail on cue. All files live under a temporary root that Dispose deletes.
 */
using DalveNex.Services;

namespace DalveNex.Tests;

public sealed class ManagedFileTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("dalvenex-managed-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Transaction_restores_the_destination_when_a_copy_fails()
    {
        // Write returns the directory of its first path, so each call gives back the stage or
        // destination folder.
        var staged = Write("stage/a.json", "new a", "stage/b.json", "new b");
        var destination = Write("dest/a.json", "old a", "dest/stale.json", "old stale");
        var copies = 0;
        // The first copy goes through and the second throws, so the failure comes after the
        // destination has already been changed.
        var transaction = new ManagedFileTransaction((source, target, overwrite) =>
        {
            if (++copies == 2) throw new IOException("disk full");
            File.Copy(source, target, overwrite);
        });

        var error = Assert.Throws<IOException>(() => transaction.Apply([new ManagedFileTree(staged, destination, ".json")]));

        Assert.Equal("disk full", error.Message);
        // a.json has its old text again, stale.json (absent from staging) is back, and the partly
        // applied b.json is gone.
        Assert.Equal("old a", File.ReadAllText(Path.Combine(destination, "a.json")));
        Assert.Equal("old stale", File.ReadAllText(Path.Combine(destination, "stale.json")));
        Assert.False(File.Exists(Path.Combine(destination, "b.json")));
    }

    [Fact]
    public async Task Lock_manager_times_out_while_another_holder_keeps_the_root()
    {
        var locks = Path.Combine(_root, "locks");
        var contended = 0;
        var holder = new ManagedRootLockManager(locks, TimeSpan.FromMilliseconds(10));
        // Both managers share one lock folder; the waiter also gets a contention callback and a
        // longer span, and it must give up with TimeoutException while the holder keeps the root.
        var waiter = new ManagedRootLockManager(locks, TimeSpan.FromMilliseconds(10), _ => contended++, TimeSpan.FromMilliseconds(100));

        using (await holder.AcquireAsync([Path.Combine(_root, "Generated")]))
        {
            // "GENERATED" differs from "Generated" only in case, yet it still contends, so roots
            // are compared without regard to case.
            await Assert.ThrowsAsync<TimeoutException>(() => waiter.AcquireAsync([Path.Combine(_root, "GENERATED")]));
        }
        // The callback ran while the waiter was blocked, and once the holder let go the same root
        // can be taken.
        Assert.True(contended > 0);
        (await waiter.AcquireAsync([Path.Combine(_root, "Generated")])).Dispose();
    }

    [Fact]
    public void Path_identity_rejects_nested_or_linked_roots_and_accepts_siblings()
    {
        var generated = Directory.CreateDirectory(Path.Combine(_root, "work", "Generated")).FullName;
        var link = Path.Combine(_root, "link");
        Directory.CreateSymbolicLink(link, Path.Combine(_root, "work"));

        // GeneratedData shares the "Generated" prefix but is a sibling, so it passes; roots are
        // not compared by string prefix alone.
        ManagedPathIdentity.EnsureRootsAreDisjoint([generated], [Path.Combine(_root, "data"), Path.Combine(_root, "work", "GeneratedData")]);
        Assert.Throws<CliValidationException>(() =>
            ManagedPathIdentity.EnsureRootsAreDisjoint([generated], [Path.Combine(generated, "Scripts")]));
        // The path through the symbolic link resolves inside Generated, so it is rejected as
        // overlapping.
        Assert.Throws<CliValidationException>(() =>
            ManagedPathIdentity.EnsureRootsAreDisjoint([Path.Combine(link, "Generated", "x")], [generated]));
    }

    /// <summary>
    /// The arguments alternate: a relative path, then that file's text.
    /// </summary>
    private string Write(params string[] pathsAndTexts)
    {
        for (var i = 0; i < pathsAndTexts.Length; i += 2)
        {
            var path = Path.Combine(_root, pathsAndTexts[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, pathsAndTexts[i + 1]);
        }
        return Path.GetDirectoryName(Path.Combine(_root, pathsAndTexts[0]))!;
    }
}
