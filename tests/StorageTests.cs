/*
 * Checks the folder layout that StorageTarget.Default produces and the sharing rules of
 * Storage.LockFile.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Mosaik.Core;
using Xunit;

namespace ProofsAndAlgorithms.Tests;

public class StorageTests
{
    [Fact]
    public void GetPathMakesOneFolderPerVersionWithoutTheTag()
    {
        // '/' may not appear in a file name, so the type "A/B" becomes the folder "A_B". The
        // result is base/Models/en/A_B/v000003, where version 3 is padded to six digits and the
        // tag is left out.
        var path = StorageTarget.Default.GetPath("base", Language.English, "A/B", 3, "tag");

        Assert.Equal(Path.Combine("base", "Models", "en"), Path.GetDirectoryName(Path.GetDirectoryName(path)));
        Assert.Equal("A_B", Path.GetFileName(Path.GetDirectoryName(path)));
        Assert.Equal("v000003", Path.GetFileName(path));
    }

    [Fact]
    public async Task LockFileSharesReadingAndExcludesWriting()
    {
        var path = Path.Combine(TestSetup.Folder, TestSetup.NewTag());

        await Storage.LockFile(path, FileAccess.Read);
        await Storage.LockFile(path, FileAccess.Read);
        // A write lock on a path that is held for reading makes the call throw.
        await Assert.ThrowsAsync<Exception>(() => Storage.LockFile(path, FileAccess.Write));
        Storage.ReleaseFile(path, FileAccess.Read);
        Storage.ReleaseFile(path, FileAccess.Read);

        await Storage.LockFile(path, FileAccess.Write);
        await Assert.ThrowsAsync<Exception>(() => Storage.LockFile(path, FileAccess.Read));
        // Releasing a read lock while only the write lock is held throws.
        Assert.ThrowsAny<Exception>(() => Storage.ReleaseFile(path, FileAccess.Read));
        Storage.ReleaseFile(path, FileAccess.Write);
        await Storage.LockFile(path, FileAccess.Write);
        Storage.ReleaseFile(path, FileAccess.Write);

        // The failed attempts leave no lock entry behind once every lock is released.
        var counter = (ConcurrentDictionary<string, int>)typeof(Storage)
            .GetField("Counter", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // The private Counter field is read by reflection to show that the failed attempts leave
        // no entry for the path.
        Assert.False(counter.ContainsKey(path));
    }
}
