using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Welnolin.IO;
using Welnolin.LanbeNo.Schema.Core;

namespace Welnolin.LanbeNo.Core
{
    /// <summary>
    /// Represents an update to be downloaded and installed.
    /// </summary>
    public sealed class UpdateAvailable : IEquatable<UpdateAvailable>
    {
        /// <summary>
        /// Not readonly because DownloadAsync replaces it with the hash reported by the server.
        /// </summary>
        private string m_checksumMD5;
        private readonly UpdateFileType m_fileType;
        private readonly AppInfo m_Info;
        private readonly LogWriter m_Log;
        private readonly UpdateSeverity m_severity;

        /// <summary>
        /// Gets the type of file being requested.
        /// </summary>
        public UpdateFileType FileType => m_fileType;

        /// <summary>
        /// Gets the arguments to be passed to the runtime upon execution of the update, or <c>null</c> to use
        /// default arguments.
        /// </summary>
        public string RunArguments => m_Info.RunArguments;

        /// <summary>
        /// Gets the severity of the update being requested.
        /// </summary>
        public UpdateSeverity Severity => m_severity;

        /// <summary>
        /// Gets a value indicating if the update should be downloaded.
        /// </summary>
        public bool ShouldDownload
        {
            get
            {
                switch (m_fileType)
                {
                    case UpdateFileType.Unknown: return false;
                }
                if (!m_Info.HaveLocations) return false;
                return true;
            }
        }

        /// <summary>
        /// Gets a suggested file extension based on the type of file being requested.
        /// </summary>
        /// <remarks>
        /// <para>This property returns <c>.msi</c> for <see cref="UpdateFileType.MSI"/>.</para>
        /// <para>This property returns <c>.exe</c> for <see cref="UpdateFileType.Executable"/>.</para>
        /// <para>This property returns <c>.zip</c> for <see cref="UpdateFileType.ZipFile"/>.</para>
        /// <para>This property returns an empty string for all other file types.</para>
        /// </remarks>
        /// <seealso cref="SuggestedFileName"/>
        public string SuggestedFileExtension
        {
            get
            {
                switch (m_fileType)
                {
                    case UpdateFileType.ZipFile: return ".zip";
                    case UpdateFileType.MSI: return ".msi";
                    case UpdateFileType.Executable: return ".exe";
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets a suggested file name to use for the update.
        /// </summary>
        /// <remarks>
        /// This property returns the name of the app plus the extension based on the type of file
        /// being requested.
        /// </remarks>
        /// <seealso cref="SuggestedFileExtension"/>
        public string SuggestedFileName
        {
            get
            {
                switch (m_fileType)
                {
                    case UpdateFileType.ZipFile:
                    case UpdateFileType.MSI:
                    case UpdateFileType.Executable:
                        return m_Info.Name + SuggestedFileExtension;
                    // Other types give null here, while SuggestedFileExtension gives an empty
                    // string for them.
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Gets the version being requested.
        /// </summary>
        public string Version => m_Info.Version;

        /// <summary>
        /// Gets the optional version suffix being requested.
        /// </summary>
        public string VersionSuffix => m_Info.VersionSuffix;

        internal UpdateAvailable(LogWriter log, AppInfo info)
        {
            Constraints.NotNull(log, nameof(log));
            Constraints.NotNull(info, nameof(info));
            m_Log = log; m_Info = info;
            m_checksumMD5 = info.ChecksumMd5;
            // Enum.TryParse is case-sensitive here and fails on null, so unrecognized or missing
            // values map to Unknown. An Unknown file type makes ShouldDownload false and
            // SuggestedFileName null.
            if (!Enum.TryParse(info.Severity, out m_severity))
                m_severity = UpdateSeverity.Unknown;
            if (!Enum.TryParse(info.FileType, out m_fileType))
                m_fileType = UpdateFileType.Unknown;
            if (log.IsVerboseEnabled) log.Verbose(string.Format("severity={0} fileType={1}", m_severity, m_fileType));
        }

        /// <summary>
        /// Downloads the update.
        /// </summary>
        /// <param name="targetStream">
        /// The destination for the downloaded file.  The stream is flushed but not closed or disposed.
        /// </param>
        /// <param name="progress">
        /// An optional progress reporter.
        /// </param>
        /// <param name="cancellationToken">
        /// An optional cancellation token.
        /// </param>
        /// <returns>
        /// An awaitable task that produces the <see cref="WPResult"/> object to inspect for the download attempt's
        /// success status.
        /// </returns>
        public async Task<WPResult> DownloadAsync(Stream targetStream,
            IProgress<StreamProgress> progress = null, CancellationToken cancellationToken = default)
        {
            Constraints.NotNull(targetStream, nameof(targetStream));
            if (m_Log.IsVerboseEnabled) m_Log.Verbose(string.Format("DownloadAsync({0})", targetStream));
            var log = m_Log["Download"];
            if (!m_Info.HaveLocations)
            {
                log.Warn("no locations provided for update");
                return new WPResult(ErrorCode.Uninitialized, "no locations provided for update");
            }
            // Returned when every location was skipped or failed. It stays DownloadFailed if no
            // location held a usable absolute HTTP URI.
            ErrorCode lastErrorCode = ErrorCode.DownloadFailed;
            using (var reader = Platform.Current.CreateWebReader(Welnolin.Web.WebReaderFlag.Download))
            {
                // Counts every entry, including skipped ones, so the logged number matches the
                // position in Locations.
                int index = 0;
                foreach (string s in m_Info.Locations)
                {
                    if (string.IsNullOrEmpty(s))
                        log.Warn(string.Format("location #{0} in list is not set", index));
                    else if (!(s.StartsWith("http") || s.StartsWith("https")))
                        log.Warn("location '" + s + "' is a non-HTTP URI");
                    else if (!Uri.TryCreate(s, UriKind.Absolute, out var uri))
                        log.Warn("invalid URI: " + s);
                    else
                    {
                        var options = new Welnolin.Web.WebReaderOptions();
                        bool retry = false;
                        const int MaxRetries = 3;
                        // Counts retries, not attempts: the loop condition pre-decrements, so one
                        // location gets at most four requests (the first plus three retries after
                        // PreconditionFailed).
                        int retryCounter = MaxRetries;
                        do
                        {
                            retry = false;
                            // Set on every pass so that a retry sends the checksum learned from
                            // the previous PreconditionFailed response.
                            options.IfMatch = m_checksumMD5;
                            using (var result = await reader.ReadAsync(uri, options, progress, cancellationToken).SuppressContextFlow())
                            {
                                if (result.Code == ErrorCode.Success)
                                {
                                    if (log.IsDebugEnabled) log.Debug(string.Format("download result: ContentType={0} ContentLength={1} FileName={2}",
                                        result.ContentType, result.ContentLength, result.FileName));
                                    try
                                    {
                                        await result.Stream.CopyToAsync(targetStream, 4096, cancellationToken).SuppressContextFlow();
                                    }
                                    catch (Exception x)
                                    {
                                        // A transfer error ends the whole download without trying
                                        // the remaining locations. targetStream may already hold
                                        // part of the data.
                                        log.Error("failed to download update; transfer failure", x);
                                        return (WPResult)Platform.Current.Convert(x);
                                    }
                                    // Flushed only after the full copy succeeds. The stream is
                                    // left open for the caller.
                                    await targetStream.FlushAsync(cancellationToken).SuppressContextFlow();
                                    return WPResult.Success;
                                }
                                if (result.Code == ErrorCode.PreconditionFailed)
                                {
                                    string tryw = result.ContentHash;
                                    if (string.IsNullOrEmpty(tryw)) log.Warn("received PreconditionFailed without new content hash");
                                    else
                                    {
                                        if (log.IsDebugEnabled) log.Debug("PreconditionFailed: local=" + m_checksumMD5 + " remote=" + tryw);
                                        // Retrying with an unchanged hash would get the same
                                        // rejection, so this case is treated as a failure.
                                        if (m_checksumMD5 == tryw) log.Warn("received new checksum which is the same as the local; " + tryw);
                                        else
                                        {
                                            log.Info("updating local checksum from " + m_checksumMD5 + " to " + tryw + " and retrying");
                                            // The server's hash is kept for the remaining
                                            // locations and for VerifyChecksum, so a downloaded
                                            // file is checked against it rather than the hash from
                                            // the app info.
                                            m_checksumMD5 = tryw;
                                            retry = true;
                                        }
                                    }
                                }
                                // Only an attempt with no retry pending sets lastErrorCode, so the
                                // final result reflects the last location that gave up.
                                if (!retry)
                                {
                                    lastErrorCode = result.Code;
                                    log.Warn(string.Format("failed to download file: {0} {1}", result.Code, result.Message));
                                }
                            }
                            if (!retry) break;
                        }
                        while (--retryCounter >= 0);
                    }
                    ++index;
                }
            }
            return WPResult.FromCode(lastErrorCode);
        }
        public bool Equals(UpdateAvailable other)
        {
            Constraints.NotNull(other, nameof(other));
            if (m_fileType != other.m_fileType) return false;
            if (m_severity != other.m_severity) return false;
            if (m_Info.Version != other.m_Info.Version) return false;
            if (m_Info.VersionSuffix != other.m_Info.VersionSuffix) return false;
            // Compares the checksum from the app info, not m_checksumMD5, so a hash replaced
            // during DownloadAsync does not affect equality.
            if (m_Info.ChecksumMd5 != other.m_Info.ChecksumMd5) return false;
            return true;
        }
        /// <summary>
        /// Expands the <see cref="RunArguments"/> with the specified variables.
        /// </summary>
        /// <param name="variables">
        /// The optional variables to replace in the destination.  For each of the variable, any occurance
        /// of <c>%name%</c> is replaced with the value of the variable.
        /// </param>
        /// <returns>
        /// The value of <see cref="RunArguments"/> with substitutions or <c>null</c> if there are no run
        /// arguments available.
        /// </returns>
        public string ExpandRunArguments(IReadOnlyDictionary<string, string> variables)
        {
            string result = RunArguments;
            // An empty string is reported as null, the same as having no arguments.
            if (string.IsNullOrEmpty(result)) return null;
            if (variables == null || variables.Count == 0) return result;
            // Replacements are applied one after another to the running result, in dictionary
            // order. A substituted value that contains another %name% may therefore be expanded as
            // well. Example: "/dir %dir%" with dir=C:\App gives "/dir C:\App".
            foreach (var kvp in variables)
            {
                result = result.Replace("%" + kvp.Key + "%", kvp.Value);
            }
            return result;
        }
        public bool VerifyChecksum(Stream stream)
        {
            Constraints.NotNull(stream, nameof(stream));
            // A missing checksum counts as a failed check, not as a pass.
            if (string.IsNullOrEmpty(m_checksumMD5))
            {
                m_Log.Info("no checksum present in app info to verify");
                return false;
            }
            return Platform.Current.Security.VerifyChecksum(stream, m_checksumMD5);
        }
    }
}
