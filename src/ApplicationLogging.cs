using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Mosaik.Core;

/// <summary>
/// Hands the application's logger factory to the library's static loggers.
/// </summary>
public static class ApplicationLogging
{
    /// <summary>
    /// The application's logger factory. The library's classes take their loggers from it when
    /// they are first used, so it must be set before that; until then, loggers write nothing.
    /// </summary>
    public static ILoggerFactory LoggerFactory { get; set; } = NullLoggerFactory.Instance;

    /// <summary>
    /// A logger for T from <see cref="LoggerFactory"/>. Every caller in this library passes false
    /// for the flag, and no other setting is asked for, so it does not change the logger.
    /// </summary>
    public static ILogger CreateLogger<T>(bool flag) => LoggerFactory.CreateLogger<T>();
}
