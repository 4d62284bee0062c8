/*
 * Writes formatted log lines to one file per source under the settings' base path, holding a
 * single AutoFlush StreamWriter guarded by m_lock. The constructor opens the file. Rotate closes
 * the file, moves it into the backup directory and opens a fresh one when the file was created
 * before today. Dispose closes it. Warn lines are also copied into a warning writer, and Error and
 * Critical lines into an error writer, under that writer's lock. Open and Close each leave a
 * marker line, and exceptions from the stream write are swallowed.
 */
using Welnolin.Log;
using System;
using System.IO;

#pragma warning disable 1591
namespace Welnolin.Runtime.Platform.Common._Log
{
  class _FileLogWriter :
    LogWriterBase,
    IDisposable
  {
    /// <summary>
    /// Write releases this lock before taking the warning or error writer's lock, so Write never
    /// holds two writers' locks at once.
    /// </summary>
    private readonly object m_lock = new object();
    private string m_currentFilePath;
    private readonly _FileLogWriterSettings m_Settings;
    /// <summary>
    /// Optional writers that receive copies of Error/Critical and Warn lines; either may be null.
    /// </summary>
    private readonly _FileLogWriter m_ErrorLog;
    private readonly _FileLogWriter m_WarningLog;
    private TextWriter m_Writer;

    public string CurrentFilePath 
    {
      // Falls back to the configured path while closed, so it still returns a path between Close
      // and Open during a rotation.
      get { return m_currentFilePath ?? m_Settings.GetFilePath(p_sourceName); }
    }

    public _FileLogWriter(
      string sourceName,
      LogLevel level,
      _FileLogWriterSettings settings,
      _FileLogWriter errorLog,
      _FileLogWriter warningLog) :
      base(sourceName, level)
    {
      m_Settings = settings;
      m_ErrorLog = errorLog;
      m_WarningLog = warningLog;
      // Opening here means a failure to create the FileStream makes the constructor throw.
      Open(null);
    }

    //--------------------------------------------------------------------------
    public void Dispose()
    {
      // Once closed, m_Writer is null and later Write calls return without writing.
      lock (m_lock)
      { // sync with close
        Close(null);
      }
    }

    //--------------------------------------------------------------------------
    public Stream OpenRead()
    {
      // Shares ReadWrite to match the writer's own FileShare, so the live log can be read while it
      // is being written; a closed writer yields Stream.Null.
      if (!string.IsNullOrEmpty(m_currentFilePath))
        return new FileStream(m_currentFilePath,
          FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
      return Stream.Null;
    }

    //--------------------------------------------------------------------------
    public void Rotate()
    {
      // A file created before local midnight today is rotated: one created at 23:50 the previous
      // day rotates when this runs at 00:10. The check runs before the lock is taken.
      if (!ShouldRotate(m_Settings.GetFilePath(p_sourceName)))
        return;

      lock (m_lock)
      {
        // Closing first releases the file handle so File.Move can take the file, and the close
        // marker ends the old file.
        Close("rotating");
        Rotate(m_Settings, p_sourceName);
        // If the move failed, the old file still exists and is reopened for appending, with the
        // 'log rotated' marker added to it.
        Open("log rotated");
      }
    }

    //--------------------------------------------------------------------------
    public static string Rotate(_FileLogWriterSettings settings, string sourceName)
    {
      // Returns the path the log was moved to, or null when File.Move fails; a failure to create
      // the directory is only reported to WriteDebug, and the move is still attempted.
      var logPath = settings.GetFilePath(sourceName);
      var backupPath = settings.GetBackupFilePath(sourceName);
      var backupDir = settings.GetBackupPath();
      string fileName;
      var logExtension = settings.LogExtension;

      // GetUniqueFileName gets the extension with a leading dot, so 'log' becomes '.log'; a null
      // or empty extension passes unchanged.
      if (!string.IsNullOrEmpty(logExtension) && logExtension[0] != '.')
        logExtension = "." + logExtension;

      // create the backup directory if it does not exist
      if (!Directory.Exists(backupDir))
      {
        // A freshly created directory is empty, so the plain backup path from GetBackupFilePath is
        // kept.
        try
        {
          Directory.CreateDirectory(backupDir);
        }
        catch (Exception ex)
        {
          Welnolin.Platform.Current.WriteDebug(typeof(_FileLogWriter), 
            "failed to create directory: " + backupDir, ex);
        }
      }
      else
      {
        // get a unique name to move the file to
        fileName = _Utility.GetUniqueFileName(backupDir, sourceName, logExtension);
        // An existing directory may hold earlier backups, so the target name comes from
        // GetUniqueFileName.
        backupPath = fileName;
      }

      try
      {
        File.Move(logPath, backupPath);
      }
      catch (Exception ex)
      {
        Welnolin.Platform.Current.WriteDebug(typeof(_FileLogWriter), "failed to write to file", ex);
        return null;
      }

      return backupPath;
    }

    //--------------------------------------------------------------------------
    public static bool ShouldRotate(string filePath)
    {
      // Refresh re-reads the file attributes so the creation time is current before it is compared
      // with today's midnight.
      var fi = new System.IO.FileInfo(filePath);
      fi.Refresh();
      return fi.CreationTime < DateTime.Today;
    }

    protected override void Write(
      DateTimeOffset local,
      LogLevel level,
      string message,
      int managedThreadId,
      Exception ex)
    {
      // Formatting happens outside the lock, so only the write itself is serialized.
      var text = LogUtility.FormatLogServiceV1(
        local, level, message, managedThreadId, ex, p_sourceName);

      // first log the message locally
      lock (m_lock)
      {
        // A null writer means the log is closed or a rotation failed to reopen, and the line is
        // dropped.
        var writer = m_Writer;
        if (writer == null)
          return;
        try
        {
          writer.WriteLine(text);
        }
        catch (ObjectDisposedException) { }
        catch (Exception) { }
      }

      // finally log to other auxettary devices
      try
      {
        // Only Warn, Error and Critical are copied; other levels stay in this file alone.
        switch (level)
        {
        case LogLevel.Warn:
          // Writes to the other writer's stream under its lock. A null writer there
          // skips the copy.
          WriteShared(m_WarningLog, text);
          break;
        case LogLevel.Error:
        case LogLevel.Critical:
          WriteShared(m_ErrorLog, text);
          break;
        }
      }
      catch { }
    }

    /// <summary>
    /// Takes the other writer's lock so the copy does not interleave with that writer's own lines
    /// or its rotation.
    /// </summary>
    private static void WriteShared(_FileLogWriter log, string text)
    {
      if (log == null)
        return;
      lock (log.m_lock)
      {
        log.m_Writer?.WriteLine(text);
      }
    }

    private void Close(object state)
    {
      // get a local variable to hold the writer
      var writer = m_Writer;

      // A second Close finds m_Writer null and does nothing.
      if (writer == null)
        return;

      // null out the member before closing below
      m_Writer = null;

      // The using block disposes the writer and its FileStream even when the marker write fails.
      using (writer)
      {
        try
        {
          // write an last message and flush the stream before closing it
          writer.WriteLine(FormatMessage(state as string ?? "closing"));
          writer.Flush();
        }
        catch(Exception ex)
        {
          Welnolin.Platform.Current.WriteDebug(this,
            "failed to write/flush file '" + m_currentFilePath + "' during close: " + ex.Message);
        }
        writer.Close();
        // Clearing the path makes OpenRead return Stream.Null until the next Open.
        m_currentFilePath = null;
      }
    }

    private string FormatMessage(string message)
    {
      // Builds an Info-level marker such as '-- log rotated --', stamped with the current time and
      // thread.
      return LogUtility.FormatLogServiceV1(DateTimeOffset.Now,
        LogLevel.Info, "-- " + message + " --",
        Environment.CurrentManagedThreadId, null, p_sourceName);
    }

    private void Open(object message)
    {
      var path = m_Settings.GetFilePath(p_sourceName);
      FileMode mode;
      
      // in development mode, delete the log file each run
      if (Welnolin.Platform.Current.Mode == PlatformConfigurationMode.Development && File.Exists(path))
      {
        try
        {
          File.Delete(path);
        }
        catch(Exception ex)
        {
          Welnolin.Platform.Current.WriteDebug(typeof(_FileLogWriter),
              "failed to delete file (Development mode) '"+path+"'", ex);
        }
      }

      // A new file gets FileMode.Create and a 'created' marker unless the caller passed one; an
      // existing file is appended to.
      if (!File.Exists(path))
      {
        try
        {
          using (File.Create(path))
          {
            // fall through and close the file
          }
        }
        catch (Exception ex)
        {
          Welnolin.Platform.Current.WriteDebug(this, "failed to create file '" + path + "'", ex);
        }

        try
        {
          // Stamps all three times with the current time, so ShouldRotate measures the file's age
          // from this creation.
          var fi = new System.IO.FileInfo(path);
          fi.LastAccessTime =
            fi.LastWriteTime =
            fi.CreationTime = DateTime.Now;
        }
        catch(FileNotFoundException)
        {
          // suppress exceptions like this because we don't care 
          // during writing the log if the last access time update fails
        }
        catch (Exception ex)
        {
          Welnolin.Platform.Current.WriteDebug(this, "failed to update last access time for file '" + path + "'", ex);
        }

        mode = FileMode.Create;
        if (message == null)
          message = "created";
      }
      else
      {
        mode = FileMode.Open;
      }

      var stream = new FileStream(path, mode, FileAccess.ReadWrite, FileShare.ReadWrite);
      if (mode == FileMode.Open)
        stream.Seek(0, SeekOrigin.End);

      // AutoFlush pushes each WriteLine to the file, so readers see it at once.
      var writer = new StreamWriter(stream) { AutoFlush = true };

      try
      {
        writer.WriteLine(FormatMessage(message as string ?? "opened"));
        // The path is recorded only after the marker write succeeds; on failure the writer is
        // disposed, the exception propagates and m_Writer stays null.
        m_currentFilePath = path;
      }
      catch
      {
        writer.Dispose();
        throw;
      }

      m_Writer = writer;
    }
  }
}
