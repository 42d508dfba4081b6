using Example;
using Microsoft.Extensions.Logging;
using Mosaik.Core;

// Stores each word as a new version of a small model, loads the latest back by its description,
// and deletes the first version that this run wrote.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- FOLDER WORD...");
    return 1;
}

// The set-up that a caller does once, before the library's classes are first used.
using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
ApplicationLogging.LoggerFactory = loggerFactory;
Storage.Current = new FileSystemStorage(args[0]);

var versions = new List<int>();
foreach (var word in args.Skip(1))
{
    var note = new Note(Language.English, -1, "");
    note.Data.Word = word;
    await note.StoreAsync();
    versions.Add(note.Version);
    Console.WriteLine($"stored '{word}' as version {note.Version}");
}

var latest = await new StoredObjectInfo(typeof(Note).FullName, Language.English, -1, "").FromStoreAsync<Note>(true);
Console.WriteLine($"loaded '{latest.Data.Word}' from version {latest.Version}");

var first = new StoredObjectInfo(typeof(Note).FullName, Language.English, versions[0], "");
await first.DeleteAsync();
Console.WriteLine($"version {versions[0]} exists: {await first.ExistsAsync()}");
return 0;

namespace Example
{
    public class NoteData : StorableObjectData
    {
        public string Word { get; set; } = "";
    }

    public class Note : StorableObject<Note, NoteData>
    {
        public Note(Language language, int version, string tag) : base(language, version, tag)
        {
        }

        public static new async Task<Note> FromStoreAsync(Language language, int version, string tag)
        {
            var note = new Note(language, version, tag);
            await note.LoadDataAsync();
            return note;
        }
    }
}
