namespace Mosaik.Core;

/// <summary>
/// Keeps stored objects as files below one folder of the local file system.
/// </summary>
public class FileSystemStorage : IStorage
{
    public string BasePath { get; }

    public FileSystemStorage(string basePath)
    {
        BasePath = basePath;
    }

    public string GetPath(IStorageTarget target, Language language, string typeName, int version, string? tag, bool compressed)
    {
        // The target leaves the tag out of the folder, so the tag goes into the file name.
        var file = PathExtensions.GetValidPathName("data-" + tag) + (compressed ? ".lz4" : ".bin");
        return Path.Combine(target.GetPath(BasePath, language, typeName, version, tag), file);
    }

    public bool Exists(string path) => File.Exists(path);

    public async Task DeleteAsync(string path)
    {
        // A write lock, so that a file is not deleted while it is read or written.
        await Storage.LockFile(path, FileAccess.Write);
        try
        {
            File.Delete(path);
        }
        finally
        {
            Storage.ReleaseFile(path, FileAccess.Write);
        }
    }

    public Task<Stream> OpenReadAsync(string path) => OpenAsync(path, FileMode.Open, FileAccess.Read);

    public Task<Stream> OpenWriteAsync(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        return OpenAsync(path, FileMode.Create, FileAccess.Write);
    }

    public IEnumerable<string> ListFolders(string path)
        => Directory.Exists(path) ? Directory.EnumerateDirectories(path) : Enumerable.Empty<string>();

    private static async Task<Stream> OpenAsync(string path, FileMode mode, FileAccess access)
    {
        await Storage.LockFile(path, access);
        try
        {
            return new LockedFileStream(path, mode, access);
        }
        catch
        {
            Storage.ReleaseFile(path, access);
            throw;
        }
    }

    /// <summary>
    /// A file stream that releases its lock of <see cref="Storage.LockFile"/> once, when it is
    /// disposed.
    /// </summary>
    private sealed class LockedFileStream : FileStream
    {
        private readonly string path;
        private readonly FileAccess access;
        private int released;

        public LockedFileStream(string path, FileMode mode, FileAccess access) : base(path, mode, access)
        {
            this.path = path;
            this.access = access;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (Interlocked.Exchange(ref released, 1) == 0)
                Storage.ReleaseFile(path, access);
        }
    }
}
