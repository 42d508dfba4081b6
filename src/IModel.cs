namespace Mosaik.Core;

/// <summary>
/// A model as a StoredObjectInfo describes it: type, language, version and tag.
/// </summary>
public interface IModel
{
    /// <summary>
    /// The full type name of the model, including its namespaces.
    /// </summary>
    string Type { get; }

    Language Language { get; }

    int Version { get; }

    string Tag { get; }
}

/// <summary>
/// A model whose data is kept in the object store.
/// </summary>
public interface IStorable : IModel
{
}
