/*
 * Exercises storing, loading, probing and deleting TestModel data through StorableObject and
 * ObjectStore in the shared test folder. Each test takes a new tag, and the tag is part of every
 * file name, so tests never see each other's files. The static constructor registers
 * FormerTestData as a former name of TestData before any test runs, and the former-name test
 * depends on that.
 */
using Mosaik.Core;
using Xunit;

namespace ProofsAndAlgorithms.Tests;

/// <summary>
/// Data stored under a type name that TestData is registered as a former name of.
/// </summary>
public class FormerTestData : StorableObjectData
{
    public string Text { get; set; } = "";
}

public class FormerTestModel : StorableObject<FormerTestModel, FormerTestData>
{
    public FormerTestModel(string tag) : base(Language.English, 0, tag) { }
}

public class ObjectStoreTests
{
    /// <summary>
    /// A static constructor runs once, so the name is added once even though AddFormerName appends
    /// on each call.
    /// </summary>
    static ObjectStoreTests() => ObjectStore.AddFormerName(nameof(TestData), nameof(FormerTestData));

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task StoredDataLoadsBack(bool compress)
    {
        var tag = TestSetup.NewTag();
        // For a new tag, FindLatestVersion returns -1, so the version -1 is stored as -1 + 1 = 0.
        var model = new TestModel(Language.German, -1, tag, compress);
        model.Data.Text = "first";
        await model.StoreAsync();
        Assert.Equal(0, model.Version);
        // Without setting the version back to -1, the second store would not be auto-versioned;
        // with it, latest 0 + 1 gives version 1.
        model.Version = -1;
        model.Data.Text = "second";
        await model.StoreAsync();
        Assert.Equal(1, model.Version);

        var loaded = new TestModel(Language.German, -1, tag, compress);
        await loaded.LoadDataAsync();
        Assert.Equal((1, "second"), (loaded.Version, loaded.Data.Text));

        // No file holds version 2 under either compression, so LoadAsync tries both and then
        // throws.
        await Assert.ThrowsAsync<FileNotFoundException>(() => new TestModel(Language.German, 2, tag).LoadDataAsync());
    }

    [Fact]
    public async Task ExistsFindsOnlyWhatIsStored()
    {
        var tag = TestSetup.NewTag();
        var model = new TestModel(Language.English, 4, tag);
        await model.StoreAsync();

        Assert.True(await model.ExistsAsync());
        Assert.True(await TestModel.ExistsAsync(Language.English, 4, tag));
        // The same version folder, but another tag gives another file name, so nothing is found.
        Assert.False(await new TestModel(Language.English, 4, TestSetup.NewTag()).ExistsAsync());
        Assert.False(await TestModel.ExistsAsync(Language.English, 5, tag));
    }

    [Fact]
    public async Task DataUnderAFormerNameIsFoundAndLoaded()
    {
        var tag = TestSetup.NewTag();
        var former = new FormerTestModel(tag);
        former.Data.Text = "old";
        await former.StoreAsync();

        // The static ExistsAsync also looks under each former name, so the FormerTestData file
        // counts for TestModel.
        Assert.True(await TestModel.ExistsAsync(Language.English, 0, tag));
        var model = await TestModel.FromStoreAsync(Language.English, 0, tag);
        Assert.Equal("old", model.Data.Text);
        Assert.True(await TestModel.DeleteAsync(Language.English, 0, tag));
        Assert.False(await former.ExistsAsync());
    }

    [Fact]
    public async Task DeletesRemoveTheFileOnce()
    {
        var tag = TestSetup.NewTag();
        var model = new TestModel(Language.French, 0, tag);
        await model.StoreAsync();
        Assert.True(await model.DeleteDataAsync());
        Assert.False(await model.ExistsAsync());
        // DeleteBinaryAsync returns false once the file is gone.
        Assert.False(await model.DeleteDataAsync());

        await model.StoreAsync();
        Assert.True(await TestModel.DeleteAsync(Language.French, 0, tag));
        Assert.False(await TestModel.ExistsAsync(Language.French, 0, tag));
        Assert.False(await TestModel.DeleteAsync(Language.French, 0, tag));
    }

    [Fact]
    public async Task LatestVersionIsRememberedUntilCleared()
    {
        var tag = TestSetup.NewTag();
        var model = new TestModel(Language.Italian, -1, tag);
        await model.StoreAsync();
        model.Version = -1;
        await model.StoreAsync();
        // This deletes the file behind the store's back, so the remembered latest version stays 1
        // and a load of -1 looks for a file that is missing. Once the version info is dropped, the
        // next lookup lists the folders and finds only version 0.
        File.Delete(Storage.Current.GetPath(StorageTarget.Default, Language.Italian, nameof(TestData), 1, tag, true));

        var latest = new TestModel(Language.Italian, -1, tag);
        await Assert.ThrowsAsync<FileNotFoundException>(latest.LoadDataAsync);
        await latest.DeleteVersionInfoAsync();
        await latest.LoadDataAsync();
        Assert.Equal(0, latest.Version);
    }
}
