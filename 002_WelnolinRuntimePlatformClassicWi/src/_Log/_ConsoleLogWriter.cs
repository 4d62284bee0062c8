/*
 * Writes each log entry to the process's standard output console, coloured by its level. Write has
 * _LogManager build the text from the timestamp, level, message, thread id, exception and this
 * writer's source name. WriteLineNative then gets the console handle, picks Win32 foreground
 * attribute bits for the level, sets them and writes the line through WriteConsole.
 */
using System;

using Welnolin.Log;
using Welnolin.Runtime.Platform;
using Welnolin.Runtime.Platform.Common;
using Welnolin.Runtime.Platform.Common._Log;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Log
{
    internal sealed class _ConsoleLogWriter : LogWriterBase
    {
        public _ConsoleLogWriter(String sourceName, LogLevel level) : base(sourceName, level)
        {
        }


        protected override void Write(DateTimeOffset utc, LogLevel level, String message, Int32 managedThreadId, Exception ex)
        {
            String line = _LogManager.FormatDefaultLogString(utc, level, message, managedThreadId, ex, this.p_sourceName);
            _ConsoleLogWriter.WriteLineNative(level, line);
        }

        private static ConsoleColor GetColor(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Fatal:
                    return ConsoleColor.DarkRed;
                case LogLevel.Notice:
                    return ConsoleColor.Green;
                case LogLevel.Error:
                    return ConsoleColor.Red;
                case LogLevel.Warn:
                    return ConsoleColor.Yellow;
                case LogLevel.Debug:
                    return ConsoleColor.DarkGray;
                default:
                case LogLevel.Info:
                    return ConsoleColor.White;
            }
        }


        private static void WriteLineNative(LogLevel level, String line)
        {
            Int32 handle = Win32SDK.GetStdHandle(Win32SDK._STD_OUTPUT_HANDLE);
            // A zero handle means there is no standard output handle, so the entry is dropped
            // silently.
            if (handle == 0)
            {
                return;
            }


            // WriteConsole adds no line break, so the newline is appended before the length is
            // taken.
            line += Environment.NewLine;

            UInt16 color = 0;
            // The bits mix red, green and blue, and intensity makes the colour bright. Warn is
            // bright red plus green (yellow), Fatal is red without intensity (dark red), and Debug
            // is all three without intensity (gray). Info and any unlisted level fall to the
            // default, bright white.
            switch (level)
            {
                case LogLevel.Fatal:
                    color = Win32SDK._FOREGROUND_RED;
                    break;
                case LogLevel.Notice:
                    color = Win32SDK._FOREGROUND_INTENSITY | Win32SDK._FOREGROUND_GREEN;
                    break;
                case LogLevel.Error:
                    color = Win32SDK._FOREGROUND_INTENSITY | Win32SDK._FOREGROUND_RED;
                    break;
                default:
                    color = Win32SDK._FOREGROUND_INTENSITY | Win32SDK._FOREGROUND_RED | Win32SDK._FOREGROUND_GREEN | Win32SDK._FOREGROUND_BLUE;  //WHITE
                    break;
                case LogLevel.Debug:
                    color = Win32SDK._FOREGROUND_RED | Win32SDK._FOREGROUND_GREEN | Win32SDK._FOREGROUND_BLUE;  //gray
                    break;
                case LogLevel.Warn:
                    color = Win32SDK._FOREGROUND_INTENSITY | Win32SDK._FOREGROUND_RED | Win32SDK._FOREGROUND_GREEN;
                    break;
            }


            Win32SDK.SetConsoleTextAttribute(handle, color);
            unsafe
            {
                // Pinning stops the garbage collector from moving the string while the native call
                // reads its UTF-16 characters; line.Length counts characters, not bytes.
                fixed (void* ptr = line)
                {
                    Int32 numberOfCharsWritten;
                    Win32SDK.WriteConsole(handle, ptr, line.Length, &numberOfCharsWritten, 0);
                }
            }
        }
    }
}
