namespace Mosaik.Core;

/// <summary>
/// Where the object store keeps its files; <see cref="Storage.Current"/> holds the one in use.
/// </summary>
public interface IStorage
{
    /// <summary>
    /// The file of one stored object: the target's folder for that version, and a file name of
    /// its own for each pair of tag and compression. A null tag is the empty tag.
    /// </summary>
    string GetPath(IStorageTarget target, Language language, string typeName, int version, string? tag, bool compressed);

    bool Exists(string path);

    Task DeleteAsync(string path);

    /// <summary>
    /// Opens a file for reading under a read lock of <see cref="Storage.LockFile"/>, which is
    /// released when the stream is disposed.
    /// </summary>
    Task<Stream> OpenReadAsync(string path);

    /// <summary>
    /// Creates or replaces a file under a write lock of <see cref="Storage.LockFile"/>, which is
    /// released when the stream is disposed.
    /// </summary>
    Task<Stream> OpenWriteAsync(string path);

    /// <summary>
    /// The folders directly below a folder; none where it does not exist.
    /// </summary>
    IEnumerable<string> ListFolders(string path);
}
