using System.Collections.Concurrent;
using MessagePack;

namespace Mosaik.Core;

/// <summary>
/// Writes, reads, probes and deletes the data of stored models in <see cref="Storage.Current"/>,
/// one file per target, language, data type name, version, tag and compression.
/// </summary>
public static class ObjectStore
{
    /// <summary>
    /// The latest stored version per target, language, type name and tag, so that resolving a
    /// negative version does not list the storage each time.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, Language, string, string), int> LatestVersions = new();

    private static readonly ConcurrentDictionary<string, string[]> FormerNames = new();

    private static readonly ConcurrentDictionary<StoredObjectInfo, IModel> Overrides = new();

    private static readonly MessagePackSerializerOptions Compressed =
        MessagePackSerializerOptions.Standard.WithCompression(MessagePackCompression.Lz4BlockArray);

    /// <summary>
    /// Registers the name that a data type was stored under before it was renamed, so that its
    /// old data is still found.
    /// </summary>
    public static void AddFormerName(string typeName, string formerName)
    {
        FormerNames.AddOrUpdate(typeName, [formerName], (_, names) => [.. names, formerName]);
    }

    public static bool TryGetFormerNames(string typeName, out string[] names)
    {
        return FormerNames.TryGetValue(typeName, out names);
    }

    /// <summary>
    /// Registers a model to be taken in place of the stored one with the same description.
    /// </summary>
    public static void OverrideModel(IModel model)
    {
        Overrides[new StoredObjectInfo(model)] = model;
    }

    public static bool IsModelOverriden(StoredObjectInfo info) => Overrides.ContainsKey(info);

    public static Task<IModel> LoadOverridenModelAsync(StoredObjectInfo info) => Task.FromResult(Overrides[info]);

    /// <summary>
    /// Finds a type by its full name among the loaded assemblies.
    /// </summary>
    public static bool TryGetType(string fullName, out Type type)
    {
        type = AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType(fullName))
            .FirstOrDefault(found => found != null);
        return type != null;
    }

    /// <summary>
    /// Writes data under the name of its type.
    /// </summary>
    /// <returns>The version written: a negative version becomes the latest stored one + 1.</returns>
    public static async Task<int> StoreAsync<TData>(IStorageTarget target, TData data, Language language,
        int version, string? tag, bool compress)
    {
        var name = typeof(TData).Name;
        if (version < 0)
        {
            if (!target.AllowAutoVersioning)
                throw new InvalidOperationException($"The target {target.Name} needs an explicit version.");
            version = FindLatestVersion(target, language, name, tag) + 1;
        }

        await using (var stream = await Storage.Current.OpenWriteAsync(
            Storage.Current.GetPath(target, language, name, version, tag, compress)))
        {
            await MessagePackSerializer.SerializeAsync(stream, data, Options(compress));
        }

        LatestVersions[Key(target, language, name, tag)] = Math.Max(FindLatestVersion(target, language, name, tag), version);
        return version;
    }

    /// <summary>
    /// Reads data from the first file that StorableObject's static ExistsAsync would find: with the
    /// caller's compression, then the other, then the same under each former name.
    /// </summary>
    /// <returns>The data and its version, which is the latest where a negative one was asked for.</returns>
    /// <exception cref="FileNotFoundException">No file holds that version.</exception>
    public static async Task<(TData, int)> LoadAsync<TData>(IStorageTarget target, Language language,
        int version, string? tag, bool compress)
    {
        var name = typeof(TData).Name;
        if (version < 0)
            version = FindLatestVersion(target, language, name, tag);

        var names = TryGetFormerNames(name, out var formerNames) ? formerNames.Prepend(name) : [name];
        foreach (var candidate in names)
        {
            foreach (var compressed in new[] { compress, !compress })
            {
                var path = Storage.Current.GetPath(target, language, candidate, version, tag, compressed);
                if (!Storage.Current.Exists(path))
                    continue;

                await using var stream = await Storage.Current.OpenReadAsync(path);
                var data = await MessagePackSerializer.DeserializeAsync<TData>(stream, Options(compressed));
                return (data, version);
            }
        }

        throw new FileNotFoundException($"No stored data for {name} in {Languages.EnumToCode(language)}, version {version}, tag '{tag}'.");
    }

    public static Task<bool> ExistsAsync(IStorageTarget target, Language language, string typeName,
        int version, string? tag, bool compress)
    {
        return Task.FromResult(Exists(target, language, typeName, version, tag, compress));
    }

    /// <summary>
    /// Deletes one file.
    /// </summary>
    /// <returns>True where the file was there.</returns>
    public static async Task<bool> DeleteBinaryAsync(IStorageTarget target, Language language, string typeName,
        int version, string? tag, bool compress)
    {
        var path = Storage.Current.GetPath(target, language, typeName, version, tag, compress);
        if (!Storage.Current.Exists(path))
            return false;

        await Storage.Current.DeleteAsync(path);
        // The latest version may have been the one deleted, so the next look lists the storage.
        LatestVersions.TryRemove(Key(target, language, typeName, tag), out _);
        return true;
    }

    /// <summary>
    /// Deletes one file, where a negative version stands for the latest.
    /// </summary>
    public static Task<bool> DeleteAsync(IStorageTarget target, Language language, string typeName,
        int version, string? tag, bool compress)
    {
        if (version < 0)
            version = FindLatestVersion(target, language, typeName, tag);
        return DeleteBinaryAsync(target, language, typeName, version, tag, compress);
    }

    /// <summary>
    /// The highest version that has a file for the tag under the type name, -1 when none. The
    /// answer is remembered until <see cref="ClearLatestVersionAsync"/>.
    /// </summary>
    public static int FindLatestVersion(IStorageTarget target, Language language, string typeName, string? tag)
    {
        return LatestVersions.GetOrAdd(Key(target, language, typeName, tag), _ =>
        {
            // The version folders lie side by side in the folder above any one of them; a folder
            // counts only where it holds a file for this tag.
            var typeFolder = Path.GetDirectoryName(Path.GetDirectoryName(
                Storage.Current.GetPath(target, language, typeName, 0, tag, true)));
            return Storage.Current.ListFolders(typeFolder)
                .Select(folder => int.TryParse(Path.GetFileName(folder).TrimStart('v'), out var version) ? version : -1)
                .Where(version => version >= 0 && (Exists(target, language, typeName, version, tag, true) ||
                    Exists(target, language, typeName, version, tag, false)))
                .DefaultIfEmpty(-1)
                .Max();
        });
    }

    /// <summary>
    /// Forgets the remembered latest version, so that files added or removed outside this store
    /// are seen.
    /// </summary>
    public static Task ClearLatestVersionAsync(IStorageTarget target, Language language, string typeName, string? tag)
    {
        LatestVersions.TryRemove(Key(target, language, typeName, tag), out _);
        return Task.CompletedTask;
    }

    private static bool Exists(IStorageTarget target, Language language, string typeName, int version, string? tag, bool compress)
        => Storage.Current.Exists(Storage.Current.GetPath(target, language, typeName, version, tag, compress));

    private static MessagePackSerializerOptions Options(bool compressed)
        => compressed ? Compressed : MessagePackSerializerOptions.Standard;

    private static (string, Language, string, string) Key(IStorageTarget target, Language language, string typeName, string? tag)
        => (target.Name, language, typeName, tag ?? string.Empty);
}
