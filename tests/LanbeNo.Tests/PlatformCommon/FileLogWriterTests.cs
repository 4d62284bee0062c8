using System;
using System.IO;
using LanbeNo.Tests.Platform;
using Welnolin;
using Welnolin.Log;
using Welnolin.Runtime.Platform.Common._Log;
using Xunit;

namespace LanbeNo.Tests.PlatformCommon
{
    public class FileLogWriterTests
    {
        /// <summary>
        /// Opens with ReadWrite and Delete sharing, because the log writer may still hold the file
        /// open.
        /// </summary>
        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        [Fact]
        public void PlatformLogSourceWritesToItsFile()
        {
            var platform = ProgramPlatform.Start();
            platform.GetLogWriter("Tests").Info("written through the platform");

            // The log folder must sit under the test's own folder, so test logs stay out of the
            // program's real log location.
            Assert.StartsWith(ProgramPlatform.Folder, platform.Information.LogPath);
            Assert.Contains("written through the platform", ReadShared(Path.Combine(platform.Information.LogPath, "Tests.log")));
        }

        [Fact]
        public void RotatesFileFromAnEarlierDayIntoBackup()
        {
            ProgramPlatform.Start();
            var settings = new _FileLogWriterSettings(Path.Combine(ProgramPlatform.Folder, "rotate"));
            Directory.CreateDirectory(settings.BasePath);
            var path = settings.GetFilePath("Day");

            using (var writer = new _FileLogWriter("Day", LogLevel.Info, settings, null, null))
            {
                ((LogWriter)writer).Info("yesterday's line");
                // The file was written today, so rotating must leave it in place and create no
                // backup.
                writer.Rotate();
                Assert.False(File.Exists(settings.GetBackupFilePath("Day")));

                // Both times are moved to an hour before today's midnight, so the file now counts
                // as written on an earlier day.
                File.SetCreationTime(path, DateTime.Today.AddHours(-1));
                File.SetLastWriteTime(path, DateTime.Today.AddHours(-1));
                // This rotation moves the old file to the backup, so the next line goes to a new
                // file.
                writer.Rotate();
                ((LogWriter)writer).Info("today's line");
            }

            var backup = ReadShared(settings.GetBackupFilePath("Day"));
            Assert.Contains("yesterday's line", backup);
            Assert.DoesNotContain("today's line", backup);
            Assert.Contains("today's line", ReadShared(path));
            Assert.DoesNotContain("yesterday's line", ReadShared(path));
        }
    }
}
