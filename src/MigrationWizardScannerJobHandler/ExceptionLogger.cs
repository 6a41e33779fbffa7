/*
 * Appends timestamped exception reports to a text file in the current working directory, one entry
 * per LogError call, each tagged with the name given to the constructor.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Logger
{
    public class ExceptionLogger
    {
        #region Private Fields
        private const string _string_LOG_FILE = "ExceptionLog.txt";
        /// <summary>
        /// Static, so every ExceptionLogger in the process shares it and appends from different
        /// threads do not interleave.
        /// </summary>
        private static readonly object _object_lock = new object();
        private string _string_name;
        #endregion

        #region Public - Constructor
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExceptionLogger(string Name)
        {
            _string_name = Name;
        }
        #endregion

        #region Public - Methods
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogError(string ClassName, string Method, Exception exc)
        {
            // ClassName and Method are joined with no separator, the exception text follows on its
            // own line, and a blank line ends the entry.
            string _string_entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + _string_name + "]" + ClassName + Method
                + Environment.NewLine + exc.ToString() + Environment.NewLine + Environment.NewLine;

            lock (_object_lock)
            {
                File.AppendAllText(_string_LOG_FILE, _string_entry);
            }
        }
        #endregion
    }
}
