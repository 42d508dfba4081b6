/*
 * Maps a stored model to its folder: base path, then "Models", language code, a path-safe type
 * name and a version folder.
 */
namespace Mosaik.Core;

public class StorageTarget : IStorageTarget
{
    public static readonly StorageTarget Default = new StorageTarget();

    private StorageTarget() { }

    public string Name => "Models";

    public bool AllowAutoVersioning => true;

    public string GetPath(
        string basePath,
        Language language,
        string modelType,
        int version,
        string? tag
    )
    {
        // Version is zero-padded to six digits, so version 12 becomes "v000012"; the tag does not
        // change the path.
        return Path.Combine(
            basePath, Name,
            Languages.EnumToCode(language),
            PathExtensions.GetValidPathName(modelType),
            $"v{version:000000}"
        );
    }
}
