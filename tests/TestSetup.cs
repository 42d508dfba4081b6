using System.Runtime.CompilerServices;
using MessagePack;
using Microsoft.Extensions.Logging;
using Mosaik.Core;
using Xunit;

// Storage.Current, the loggers and ObjectStore's registries are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProofsAndAlgorithms.Tests;

public static class TestSetup
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "proofs-tests-" + Guid.NewGuid().ToString("N"));

    public static readonly ErrorCounter Log = new();

    /// <summary>
    /// Runs as the test assembly loads, as a caller's start-up would, before any static logger is
    /// made.
    /// </summary>
    [ModuleInitializer]
    public static void Initialize()
    {
        ApplicationLogging.LoggerFactory = Log;
        Storage.Current = new FileSystemStorage(Folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); };
    }

    /// <summary>
    /// A tag of its own for each test, so that the tests share the folder without meeting.
    /// </summary>
    public static string NewTag() => Guid.NewGuid().ToString("N");
}

/// <summary>
/// A logger factory whose loggers count the errors logged.
/// </summary>
public class ErrorCounter : ILoggerFactory, ILogger
{
    public int Errors;

    public ILogger CreateLogger(string categoryName) => this;
    public void AddProvider(ILoggerProvider provider) { }
    public void Dispose() { }
    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
        Func<TState, Exception, string> formatter)
    {
        if (logLevel == LogLevel.Error) Interlocked.Increment(ref Errors);
    }
}

public class TestData : StorableObjectData
{
    public string Text { get; set; } = "";
}

public class TestModel : StorableObject<TestModel, TestData>
{
    public TestModel(Language language, int version, string tag, bool compress = true)
        : base(language, version, tag, compress)
    {
    }

    public static new async Task<TestModel> FromStoreAsync(Language language, int version, string tag)
    {
        var model = new TestModel(language, version, tag);
        await model.LoadDataAsync();
        return model;
    }
}
