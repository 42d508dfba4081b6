namespace Mosaik.Core;

/// <summary>
/// The folder layout of one kind of stored object below a storage's base folder.
/// </summary>
public interface IStorageTarget
{
    string Name { get; }

    /// <summary>
    /// Whether a negative version may be replaced on store by the next free one.
    /// </summary>
    bool AllowAutoVersioning { get; }

    /// <summary>
    /// The folder that holds one version of a stored object.
    /// </summary>
    string GetPath(string basePath, Language language, string modelType, int version, string? tag);
}
