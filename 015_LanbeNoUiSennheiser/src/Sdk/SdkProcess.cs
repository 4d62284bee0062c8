using System;
using System.Diagnostics;
using System.IO;
using Welnolin;
using LanbeNo.Ui.Sennheiser.Events;

namespace LanbeNo.Ui.Sennheiser.Sdk
{
    /// <summary>
    /// The SDK program (Wonder.exe) in the install folder. A program already running is used as it
    /// is; one started here is stopped again by Stop or Dispose.
    /// </summary>
    internal class SdkProcess : ISdkProcess
    {
        internal const string ProcessName = "Wonder";

        private readonly string _fileName;
        private readonly LogWriter _log;
        private Process _process;

        public event EventHandler<SdkProcessEventArgs> ProcessEvent;

        public SdkProcess(string installDir, LogWriter log)
        {
            _fileName = Path.Combine(installDir, ProcessName + ".exe");
            _log = log;
        }

        public bool IsRunning
        {
            get
            {
                var process = _process;
                // The program started here is checked first. Otherwise any process with that name
                // counts, even one started elsewhere. The returned processes are disposed because
                // only their count is needed.
                if (process != null && !process.HasExited)
                    return true;

                var running = Process.GetProcessesByName(ProcessName);
                foreach (var other in running)
                    other.Dispose();
                return running.Length > 0;
            }
        }

        public bool Start()
        {
            // When the program is already running nothing is started and _process stays null. Stop
            // will therefore not kill a program it did not start.
            if (IsRunning)
                return true;

            try
            {
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo(_fileName) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(_fileName) },
                    EnableRaisingEvents = true
                };
                // Exited is hooked before Start so that an early exit is not missed.
                process.Exited += OnExited;
                process.Start();
                _process = process;
                _log.Info($"Started '{_fileName}'");
                ProcessEvent?.Invoke(this, new SdkProcessEventArgs(true));
                return true;
            }
            catch (Exception e)
            {
                _log.Error($"Failed to start '{_fileName}'", e);
                return false;
            }
        }

        public bool Stop()
        {
            var process = _process;
            // The field is cleared first, so a second Stop returns false and IsRunning no longer
            // sees this process.
            _process = null;
            if (process == null)
                return false;

            try
            {
                // Exited is unhooked before Kill, so the stop is reported once, below.
                process.Exited -= OnExited;
                if (!process.HasExited)
                {
                    process.Kill();
                    // This waits at most 2000 ms. The stop is reported even if the program has not
                    // exited by then.
                    process.WaitForExit(2000);
                }
                ProcessEvent?.Invoke(this, new SdkProcessEventArgs(false));
                return true;
            }
            catch (Exception e)
            {
                _log.Warn($"Failed to stop '{_fileName}'", e);
                return false;
            }
            finally
            {
                process.Dispose();
            }
        }

        private void OnExited(object sender, EventArgs e)
        {
            _log.Warn($"'{_fileName}' has exited");
            ProcessEvent?.Invoke(this, new SdkProcessEventArgs(false));
        }

        public void Dispose()
        {
            Stop();
            ProcessEvent = null;
        }
    }
}
