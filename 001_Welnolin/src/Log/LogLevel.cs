namespace Welnolin.Log
{
    /// <summary>
    /// Lower values are more verbose: a writer at level L accepts every entry whose level is L or
    /// higher (see ExtensionMethods2.Is). Names that mean the same level share one value.
    /// </summary>
    public enum LogLevel : byte
    {
        Verbose = 0,
        Trace = Verbose,
        All = Verbose,

        Debug = 1,
        Diagnostic = Debug,

        Info = 2,
        Information = Info,
        Informational = Info,

        Notice = 3,

        Warning = 4,
        Warn = Warning,

        Error = 5,

        Critical = 6,
        Fatal = Critical,
        Exception = Critical,

        /// <summary>
        /// Above every level, so a writer set to None accepts nothing.
        /// </summary>
        None = 255,
        Off = None,
    }
}
