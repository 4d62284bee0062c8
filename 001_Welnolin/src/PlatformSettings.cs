using System;
using System.IO;

namespace Welnolin
{
    /// <summary>
    /// What the application tells the platform about itself; read by Configure and the log
    /// manager.
    /// </summary>
    public interface PlatformSettings
    {
        PlatformApplication Application { get; }

        string ApplicationId { get; }

        string ApplicationName { get; }

        string ApplicationOwner { get; }

        /// <summary>
        /// A fresh stream over the application's binary (for its checksum), or null.
        /// </summary>
        Stream ApplicationStream { get; }

        Version ApplicationVersion { get; }

        string ApplicationVersionSuffix { get; }

        /// <summary>
        /// A directory for the log files instead of the platform's default, or null.
        /// </summary>
        string CustomLogPath { get; }

        bool LogCurrentWorkingDirectory { get; }

        Log.LogLevel LogLevel { get; }

        string[] LogSourceNames { get; }
    }
}
