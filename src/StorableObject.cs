using MessagePack;
using Microsoft.Extensions.Logging;

namespace Mosaik.Core;

/// <summary>
/// Base for models persisted through the object store; TModel names the logger and the Type
/// identifier, while TData is the payload that is actually written and looked up by its type name.
/// </summary>
public abstract class StorableObject<TModel, TData> :
    IStorable
    where TData : StorableObjectData, new()
{
    /// <summary>
    /// This is the logger to use inside the class.
    /// </summary>
    public static ILogger Logger = ApplicationLogging.CreateLogger<TModel>(false);

    public TData Data { get; set; }

    /// <summary>
    /// Version of the stored model. A negative version will
    /// load the latest version in the file system. Usually, if you are
    /// retrieving an existing model from the file system, the version
    /// will be updated to the version that was loaded.
    /// </summary>
    public int Version { get; set; }

    /// <summary>
    /// Get the identifier of the model, which is built from the
    /// stored object info of the model.
    /// </summary>
    public string Identifier => GetStoredObjectInfo().ToString();

    /// <summary>
    /// Get the identifier of the type of the model, which
    /// is the full type name including its namespaces.
    /// </summary>
    public string Type => typeof(TModel).FullName;

    public StoredObjectInfo GetStoredObjectInfo()
    {
        // Type, language, version and tag together form the Identifier, so changing any of them
        // makes the object refer to a different stored entry.
        return new StoredObjectInfo(this.Type, this.Language, this.Version, this.Tag);
    }

    public Language Language { get; set; } = Language.Any;

    public string Tag { get; set; } = string.Empty;

    public bool CompressStoredData { get; set; } = true;

    /// <summary>
    /// Data starts as a fresh TData, so a model that has not been loaded is never null but holds
    /// default values.
    /// </summary>
    public StorableObject(Language language, int version,
        string tag = "",
        bool compress = true)
    {
        this.Language = language;
        this.Version = version;
        this.Tag = tag;
        this.CompressStoredData = compress;
        this.Data = new TData();
    }

    public virtual async Task StoreAsync()
    {
        // The store returns the version it actually wrote, so a negative version is replaced by
        // the concrete one assigned on save.
        this.Version = await ObjectStore.StoreAsync<TData>(
            StorageTarget.Default,
            this.Data,
            this.Language,
            this.Version,
            this.Tag,
            this.CompressStoredData
            );
    }

    public virtual async Task<bool> DeleteDataAsync()
    {
        // Deletes under the current type name first, then under every former name; the result is
        // true if any of these deletions succeeded.
        var result = await ObjectStore.DeleteAsync(StorageTarget.Default, this.Language, typeof(TData).Name,
                this.Version, this.Tag, this.CompressStoredData);

        if (ObjectStore.TryGetFormerNames(typeof(TData).Name, out var names))
        {
            foreach (var name in names)
            {
                result |= await ObjectStore.DeleteAsync(StorageTarget.Default, this.Language, name,
                    this.Version, this.Tag, this.CompressStoredData);
            }
        }

        return result;
    }

    public virtual async Task DeleteVersionInfoAsync()
    {
        await ObjectStore.ClearLatestVersionAsync(StorageTarget.Default,
            this.Language, typeof(TData).Name, this.Tag);
    }

    public async Task LoadDataAsync()
    {
        var info = this.GetStoredObjectInfo();

        // An overridden model replaces both data and version from the override, bypassing the file
        // store.
        if (ObjectStore.IsModelOverriden(info))
        {
            // The cast assumes the override was registered for this same model type; any other
            // type throws InvalidCastException here.
            var model = (StorableObject<TModel, TData>)(await ObjectStore.LoadOverridenModelAsync(info));
            this.Data = model.Data;
            this.Version = model.Version;
        }
        else
        {
            (this.Data, this.Version) = await ObjectStore.LoadAsync<TData>(
                StorageTarget.Default,
                this.Language,
                this.Version,
                this.Tag,
                this.CompressStoredData);
        }
    }

    public async Task<bool> ExistsAsync()
    {
        // A negative version means "latest", so it is resolved before probing; the instance
        // Version itself is left unchanged.
        var version = this.Version;
        if (version < 0)
        {
            version = ObjectStore.FindLatestVersion(StorageTarget.Default,
                this.Language, typeof(TData).Name, this.Tag);
        }

        if (await ObjectStore.ExistsAsync(StorageTarget.Default, this.Language,
            typeof(TData).Name, version, this.Tag, this.CompressStoredData))
        {
            return true;
        }

        // Falls back to renamed types so models stored before a rename are still found.
        if (ObjectStore.TryGetFormerNames(typeof(TData).Name, out var names)) {
            foreach (var name in names)
            {
                if (await ObjectStore.ExistsAsync(StorageTarget.Default, this.Language,
                    name, version, this.Tag, this.CompressStoredData))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Static members cannot be abstract here, so this placeholder always throws and each derived
    /// class must hide it with its own method.
    /// </summary>
    public static Task<TModel> FromStoreAsync(Language language, int version, string? tag)
    {
        throw new Exception("FromStoreAsync must be reimplemented by derived classes");
    }

    /// <summary>
    /// Check if a stored model exists in the file system.
    /// </summary>
    /// <param name="language">Language of the model to check.</param>
    /// <param name="version">Version of the model to check.</param>
    /// <param name="tag">Tag of the model to check.</param>
    /// <returns>True, if the model exists in the file system, false otherwise.</returns>
    public static async Task<bool> ExistsAsync(Language language, int version, string? tag)
    {
        // Unlike the instance check, both compressed and uncompressed files are probed, since the
        // static form has no compression setting to go by.
        if (version < 0) {
            version = ObjectStore.FindLatestVersion(StorageTarget.Default,
                language, typeof(TData).Name, tag);
        }

        var exists =
            await ObjectStore.ExistsAsync(StorageTarget.Default, language, typeof(TData).Name, version, tag,
                true) ||
            await ObjectStore.ExistsAsync(StorageTarget.Default, language, typeof(TData).Name, version, tag,
                false);

        if (exists)
            return true;

        if (ObjectStore.TryGetFormerNames(typeof(TData).Name, out var names))
        {
            foreach (var name in names)
            {
                exists |=
                    await ObjectStore.ExistsAsync(StorageTarget.Default, language, name, version, tag, true) ||
                    await ObjectStore.ExistsAsync(StorageTarget.Default, language, name, version, tag, false);

                if (exists)
                    return true;
            }
        }

        return false;
    }

    public static async Task<bool> DeleteAsync(Language language, int version, string? tag)
    {
        // Only one file is deleted: the first match in the order compressed, uncompressed, then
        // each former name the same way.
        if (version < 0)
        {
            version = ObjectStore.FindLatestVersion(StorageTarget.Default,
                language, typeof(TData).Name, tag);
        }

        // Try to delete the modern compressed version
        if (await ObjectStore.ExistsAsync(StorageTarget.Default, language, typeof(TData).Name,
            version, tag, true))
        {
            return await ObjectStore.DeleteBinaryAsync(StorageTarget.Default, language, typeof(TData).Name, version, tag,
                true);
        }

        // Modern uncompressed version
        if (await ObjectStore.ExistsAsync(StorageTarget.Default, language, typeof(TData).Name,
            version, tag, false))
        {
            return await ObjectStore.DeleteBinaryAsync(StorageTarget.Default, language, typeof(TData).Name, version, tag,
                false);
        }

        // Try to delete former names
        if (ObjectStore.TryGetFormerNames(typeof(TData).Name, out var names))
        {
            foreach (var formerName in names)
            {
                // Modern compressed version
                if (await ObjectStore.ExistsAsync(StorageTarget.Default, language, formerName,
                    version, tag, true))
                {
                    return await ObjectStore.DeleteBinaryAsync(StorageTarget.Default, language, formerName, version, tag,
                        true);
                }

                // Modern uncompressed version
                if (await ObjectStore.ExistsAsync(StorageTarget.Default, language, formerName,
                    version, tag, false))
                {
                    return await ObjectStore.DeleteBinaryAsync(StorageTarget.Default, language, formerName, version, tag,
                        false);
                }
            }
        }

        return false;
    }
}

/// <summary>
/// Keys are property names, so renaming a property in a data class breaks reading of previously
/// stored data.
/// </summary>
[MessagePackObject(
    keyAsPropertyName : true,
    SuppressSourceGeneration = true
)]
[Union(0, typeof(StorableObjectData))]
public abstract class StorableObjectData
{
    protected StorableObjectData()
    {}
}
