/*
 * Starts the handler and gives it an input file that does not exist. It checks that the failure is
 * written to ExceptionLog.txt in the handler's working directory at two steps, and that Exit still
 * ends the process with code 0.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace ScannerHandler.Tests
{
    public class ErrorLogTests
    {
        #region Tests
        [Fact]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MissingInputFileGoesToTheErrorLogAndExitCloses()
        {
            using (HandlerRun _object_handler = new HandlerRun())
            {
                _object_handler._object_output.WaitFor("-- Enter 'Exit' to close");
                _object_handler.Type("missing.xml");
                _object_handler.Type("Exit");
                Assert.Equal(0, _object_handler.WaitForExit());

                string _string_log = File.ReadAllText(Path.Combine(_object_handler._string_directory, "ExceptionLog.txt"));
                // The log entry's method text must be followed directly by a newline and the
                // exception's type name.
                Assert.Contains(" -- InitProcessInfo --> " + Environment.NewLine + "System.IO.FileNotFoundException", _string_log);
                Assert.Contains(" -- ProcessXml --> " + Environment.NewLine + "System.IO.FileNotFoundException", _string_log);
            }
        }
        #endregion
    }
}
