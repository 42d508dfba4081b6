namespace Mosaik.Core;

public static class PathExtensions
{
    /// <summary>
    /// Replaces each character that a file or folder name may not hold with '_', so that a name
    /// such as a type name always makes exactly one folder.
    /// </summary>
    public static string GetValidPathName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return string.Concat(name.Select(c => invalid.Contains(c) ? '_' : c));
    }
}
