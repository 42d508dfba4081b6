/*
 * Tests StoredObjectInfo, a description that names a model by its full type name. Checks probing,
 * loading and deleting through it, failed loads and their error logging, overrides, and the
 * equality and serialization rules.
 */
using MessagePack;
using Mosaik.Core;
using Xunit;

namespace ProofsAndAlgorithms.Tests;

public class StoredObjectInfoTests
{
    [Fact]
    public async Task AStoredModelIsFoundLoadedAndDeletedByItsTypeName()
    {
        var model = new TestModel(Language.Spanish, 0, TestSetup.NewTag());
        model.Data.Text = "hola";
        await model.StoreAsync();
        var info = model.GetStoredObjectInfo();

        Assert.True(await info.ExistsAsync());
        Assert.Equal("hola", (await info.FromStoreAsync<TestModel>(true)).Data.Text);

        // A deletion that fails, here as the file is being read, reaches the caller.
        var path = Storage.Current.GetPath(StorageTarget.Default, Language.Spanish, nameof(TestData), 0, model.Tag, true);
        // The held read lock makes the delete's write lock fail. The exception reaches the caller
        // and the file stays.
        await Storage.LockFile(path, FileAccess.Read);
        await Assert.ThrowsAsync<Exception>(info.DeleteAsync);
        Storage.ReleaseFile(path, FileAccess.Read);
        Assert.True(await info.ExistsAsync());

        await info.DeleteAsync();
        Assert.False(await info.ExistsAsync());
    }

    [Fact]
    public async Task FailedLoadsThrowAndLogAsAsked()
    {
        // No loaded assembly has this type. ExistsAsync gives false and DeleteAsync does not
        // throw, but a load throws and logs one error.
        var unknown = new StoredObjectInfo("Nowhere.Model", Language.Any, 0, "");
        Assert.False(await unknown.ExistsAsync());
        await unknown.DeleteAsync();
        var errors = TestSetup.Log.Errors;
        await Assert.ThrowsAsync<Exception>(() => unknown.FromStoreAsync());
        Assert.Equal(errors + 1, TestSetup.Log.Errors);

        var missing = new StoredObjectInfo(typeof(TestModel).FullName, Language.Any, 0, TestSetup.NewTag());
        // The flag decides whether a failed load is logged: false adds no error and true adds one.
        await Assert.ThrowsAsync<FileNotFoundException>(() => missing.FromStoreAsync(false));
        Assert.Equal(errors + 1, TestSetup.Log.Errors);
        await Assert.ThrowsAsync<FileNotFoundException>(() => missing.FromStoreAsync(true));
        Assert.Equal(errors + 2, TestSetup.Log.Errors);
    }

    [Fact]
    public async Task AnOverrideTakesThePlaceOfTheStore()
    {
        var tag = TestSetup.NewTag();
        var over = new TestModel(Language.Portuguese, 7, tag);
        over.Data.Text = "override";
        ObjectStore.OverrideModel(over);

        // The override is keyed by its description, so a model with the same language, version and
        // tag gets the override's own Data object.
        var model = new TestModel(Language.Portuguese, 7, tag);
        await model.LoadDataAsync();
        Assert.Same(over.Data, model.Data);
        var info = model.GetStoredObjectInfo();
        Assert.True(await info.ExistsAsync());
        Assert.Same(over, await info.FromStoreAsync());
        // Deleting a description that has an override throws.
        await Assert.ThrowsAsync<Exception>(info.DeleteAsync);
    }

    [Fact]
    public void DescriptionsFollowTheirRules()
    {
        // A type name without a dot is rejected.
        Assert.Throws<Exception>(() => new StoredObjectInfo("NoDot", Language.Any, 0, ""));

        var info = new StoredObjectInfo("A.B", Language.German, 2, "t");
        var copy = MessagePackSerializer.Deserialize<StoredObjectInfo>(MessagePackSerializer.Serialize(info));
        Assert.Equal(info, copy);
        Assert.Equal(info.GetHashCode(), copy.GetHashCode());
        Assert.Equal(info, info.Clone());
        // The language is shown by its code from Languages.EnumToCode, so German appears as "de".
        Assert.Equal("Type: A.B, Language: de, Version: 2, Tag: t", info.ToString());
    }
}
