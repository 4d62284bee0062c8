/*
 * Platform facade: current time, OS events, hot keys, auto-run, URI handlers and shell commands,
 * with changes reported as Result.
 */
using System;

namespace Welnolin.Runtime.Platform
{
    /// <summary>
    /// Inside this namespace the name resolves to this interface, not to System.OperatingSystem,
    /// despite the using System directive.
    /// </summary>
    public interface OperatingSystem
    {
        DateTimeOffset DateTimeOffsetNow { get; }
        DateTime DateTimeUtcNow { get; }
        OperatingSystemEvents Events { get; }
        HotKeyManager HotKeyManager { get; }
        bool IsAutoRunEnabled { get; }
        string Name { get; }
        bool NetworkAvailable { get; }
        string Platform { get; }
        Version Version { get; }

        Result RegisterUriHandler(string scheme, string command, EventHandler<UriHandlerEventArgs> handler);
        Result SetAutoRun(bool enabled);

        Result ShellExec(string command, bool async);
    }
}
