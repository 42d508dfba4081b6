using MessagePack;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Mosaik.Core
{
    /// <summary>
    /// Stores information on a stored model
    /// </summary>
    [MessagePackObject(false)]
    public class StoredObjectInfo
    {
        private string modelType;
        /// <summary>
        /// Root type of the model stored
        /// </summary>
        [Key(0)]
        public string ModelType
        {
            get { return modelType; }
            set
            {
                modelType = value;
                // Old type names are rewritten on every set, so a name starting with "Mosaik.NLU"
                // is stored as "Catalyst...". Replace acts on every occurrence, not only the
                // prefix. A null value throws here, after it has been assigned.
                if(modelType.StartsWith("Mosaik.NLU"))
                {
                    modelType = modelType.Replace("Mosaik.NLU", "Catalyst");
                }
            }
        }

        /// <summary>
        /// Language of the data contained in the model
        /// </summary>
        [Key(1)]
        public Language Language { get; set; }

        /// <summary>
        /// Version (usually a date)
        /// </summary>
        [Key(2)]
        public int Version { get; set; }

        /// <summary>
        /// The tag of this model
        /// </summary>
        [Key(3)]
        public string Tag { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="StoredObjectInfo"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="language">The language.</param>
        /// <param name="version">The version.</param>
        /// <param name="tag">The tag.</param>
        /// <exception cref="System.Exception">Invalid use of StoredObjectInfo - you've to pass the type full name, using: typeof(CLASSNAME).FullName</exception>
        [SerializationConstructor]
        public StoredObjectInfo(string type, Language language, int version, string tag)
        {
            // The type must be a full name containing a dot; a null type throws a
            // NullReferenceException here instead.
            if (type.IndexOf('.') < 0)
            {
                throw new Exception("Invalid use of StoredObjectInfo - you've to pass the type full name, using: typeof(CLASSNAME).FullName");
            }
            this.ModelType = type;
            this.Language = language;
            this.Version = version;
            this.Tag = tag;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StoredObjectInfo"/> class.
        /// </summary>
        /// <param name="model">The model.</param>
        public StoredObjectInfo(IModel model)
        {
            this.ModelType = model.Type;
            this.Language = model.Language;
            this.Version = model.Version;
            this.Tag = model.Tag;
        }

        private class DummyStorableObject : StorableObjectData
        {
            public DummyStorableObject() : base()
            {
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StoredObjectInfo"/> class.
        /// </summary>
        public StoredObjectInfo()
        {
        }

        public async Task<bool> ExistsAsync()
        {
            // A model registered as an override counts as existing, even if nothing is in the
            // store.
            if (ObjectStore.IsModelOverriden(this)) return true;

            // An unresolvable type name reports false rather than throwing.
            if (ObjectStore.TryGetType(this.ModelType, out Type type) == false) return false;

            try
            {
                return await this.DynamicExistsAsync(type);
            }
            catch
            {
                // Any failure, including a missing static method, is reported as not existing.
                return false;
            }
        }

        public async Task DeleteAsync()
        {
            // Overridden models cannot be deleted, and this case throws rather than being ignored.
            if (ObjectStore.IsModelOverriden(this)) throw new Exception("Cannot delete this model, as it is loaded using an override.");

            // An unknown type is silently ignored; a deletion error reaches the caller.
            if (ObjectStore.TryGetType(this.ModelType, out Type type))
            {
                await this.DynamicDeleteAsync(type);
            }
        }

        public async Task<T> FromStoreAsync<T>(bool logError)
        {
            // The dynamic cast lets a runtime conversion apply; a mismatched T throws a
            // RuntimeBinderException.
            dynamic val = await this.FromStoreAsync(logError);

            return (T)val;
        }

        async public Task<object> FromStoreAsync(bool logError = true)
        {
            // An override always wins over the store.
            if (ObjectStore.IsModelOverriden(this))
            {
                return await ObjectStore.LoadOverridenModelAsync(this);
            }

            if(ObjectStore.TryGetType(this.ModelType, out Type type))
            {
                try
                {
                    return await this.DynamicLoadStorableObjectFromDiskAsync(type);
                }
                catch(Exception exc)
                {
                    // This logs only when asked, and rethrows with the original stack.
                    if (logError) Logger.LogError(exc, "Error loading model with type: '{TYPE}', Language: '{LANGUAGE}', Tag: '{TAG}', Version: '{VERSION}'", ModelType, Language, Tag, Version);
                    throw;
                }
            }
            else
            {
                // An unresolvable type is always logged, whatever logError says.
                var exc = new Exception("Error loading model from storage");
                Logger.LogError(exc, "Error loading model with type: '{TYPE}', Language: '{LANGUAGE}', Tag: '{TAG}', Version: '{VERSION}'", ModelType, Language, Tag, Version);
                throw exc;
            }
        }

        public StoredObjectInfo Clone()
        {
            // The clone goes through the checking constructor, so a ModelType without a dot makes
            // Clone throw.
            return new StoredObjectInfo(ModelType, Language, Version, Tag);
        }

        private async Task<object> DynamicLoadStorableObjectFromDiskAsync(Type type)
        {
            // The target type must expose a public static FromStoreAsync, which may be inherited,
            // taking (Language, int, string) in this order. If it is missing, GetMethod returns
            // null and the call throws; callers catch or log that.
            return await ((dynamic)type.GetMethod("FromStoreAsync", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).Invoke(null, new object[] { Language, Version, Tag })).ConfigureAwait(continueOnCapturedContext: false);
        }

        private async Task<bool> DynamicExistsAsync(Type type)
        {
            // This is resolved the same way as the load, but with a static ExistsAsync that
            // returns a Task of bool.
            return await ((dynamic)type.GetMethod("ExistsAsync", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).Invoke(null, new object[] { Language, Version, Tag })).ConfigureAwait(continueOnCapturedContext: false);
        }

        private async Task<bool> DynamicDeleteAsync(Type type)
        {
            // This is resolved the same way, with a static DeleteAsync. Its result is discarded by
            // DeleteAsync.
            return await ((dynamic)type.GetMethod("DeleteAsync", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).Invoke(null, new object[] { Language, Version, Tag })).ConfigureAwait(continueOnCapturedContext: false);
        }

        public override string ToString()
        {
            return $"Type: {ModelType}, Language: {Languages.EnumToCode(Language)}, Version: {Version}, Tag: {Tag}";
        }

        public string ToStringWithoutVersion()
        {
            return $"Type: {ModelType}, Language: {Languages.EnumToCode(Language)}, Tag: {Tag}";
        }


        public string ToStringLanguageAndTag()
        {
            return Languages.EnumToCode(Language) + "@" + Tag;
        }

        public override bool Equals(object obj)
        {
            var sOI = obj as StoredObjectInfo;
            if (sOI == null) return false;

            // All four fields must match; strings compare ordinally, and two null tags are equal.
            return this.ModelType == sOI.ModelType && this.Language == sOI.Language && this.Version == sOI.Version && this.Tag == sOI.Tag;
        }

        public override int GetHashCode()
        {
            // The hash combines the same four fields as Equals, so equal objects hash alike. Null
            // strings hash as 0, and overflow wraps in the default unchecked context.
            var hashCode = -1997389289;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ModelType);
            hashCode = hashCode * -1521134295 + Language.GetHashCode();
            hashCode = hashCode * -1521134295 + Version.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Tag);
            return hashCode;
        }

        /// <summary>
        /// This single static logger is shared by all instances.
        /// </summary>
        public static ILogger Logger = ApplicationLogging.CreateLogger<StoredObjectInfo>(false);
    }
}
