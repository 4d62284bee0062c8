/*
 * Holds the base path, optional backup path and extension used to build log file paths: source
 * 'app' with extension 'log' gives 'app.log' combined with BasePath.
 */
using System.Collections.Generic;
using System.IO;

#pragma warning disable 1591
namespace Welnolin.Runtime.Platform.Common._Log
{
  class _FileLogWriterSettings
  {
    public bool Enabled = true;
    public string LogExtension = "log";
    public string BasePath;
    public string BackupPath;

    public _FileLogWriterSettings(string basePath)
    {
      BasePath = basePath;
    }

    public _FileLogWriterSettings Clone()
    {
      // A shallow copy is independent here because every field is a string or a bool.
      return (_FileLogWriterSettings)MemberwiseClone();
    }

    public string GetBackupFilePath(string sourceName)
    {
      return Path.Combine(GetBackupPath(), GetFileName(sourceName));
    }

    public IReadOnlyList<string> GetBackupFiles()
    {
      return Directory.GetFiles(GetBackupPath(), "*." + LogExtension);
    }

    public string GetBackupPath()
    {
      // Without BackupPath, backups go to a 'Backup' folder inside BasePath.
      return BackupPath ?? Path.Combine(BasePath, "Backup");
    }

    public string GetBasePath()
    {
      return BasePath;
    }

    public string GetFileName(string sourceName)
    {
      return sourceName + "." + LogExtension;
    }

    public string GetFilePath(string sourceName)
    {
      return Path.Combine(GetBasePath(), GetFileName(sourceName));
    }

    public IReadOnlyList<string> GetFiles()
    {
      return Directory.GetFiles(GetBasePath(), "*." + LogExtension);
    }
  }
}
