/*
 * Lets tests run the built handler as a child process and follow its console output. HandlerRun
 * starts the process in a new temporary directory, feeds lines to its standard input and copies
 * each output line into a ConsoleWatch; ConsoleWatch also serves as Console.Out for in-process
 * tests. WaitFor blocks on the buffer's monitor until the expected text shows up or 30 s pass, and
 * Dispose kills the process and removes the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Xunit;

namespace ScannerHandler.Tests
{
    // Collects what the handler prints and lets a test wait, 30 s at most, for the text that it expects.
    internal class ConsoleWatch : TextWriter
    {
        #region Private Fields
        private readonly StringBuilder _object_text = new StringBuilder();
        #endregion

        #region Public - Methods
        public override Encoding Encoding { get { return Encoding.UTF8; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Write(char value)
        {
            lock (_object_text)
            {
                _object_text.Append(value);
                Monitor.PulseAll(_object_text);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int WaitFor(string expected, int from = 0)
        {
            DateTime _object_limit = DateTime.UtcNow.AddSeconds(30);
            lock (_object_text)
            {
                int _int_at;
                // The search starts at from, so a caller can skip matches it has already seen; a
                // match is returned as an index into the whole text.
                while ((_int_at = _object_text.ToString().IndexOf(expected, from, StringComparison.Ordinal)) < 0)
                {
                    TimeSpan _object_left = _object_limit - DateTime.UtcNow;
                    // Once the deadline has passed, this fails the test and shows everything
                    // printed so far.
                    Assert.True(_object_left > TimeSpan.Zero, "Not printed within 30 s: " + expected + "\n" + _object_text);
                    // Wait releases the lock until a Write pulses or the remaining time runs out,
                    // and then the loop searches again.
                    Monitor.Wait(_object_text, _object_left);
                }
                return _int_at;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            lock (_object_text)
                return _object_text.ToString();
        }
        #endregion
    }

    // Runs the built handler as a user does: a fresh working directory, standard input and output redirected.
    internal class HandlerRun : IDisposable
    {
        #region Public - Fields
        /// <summary>
        /// Field initializers run before the constructor body, so the directory exists before the
        /// process starts in it, and relative files such as ExceptionLog.txt land here.
        /// </summary>
        public readonly string _string_directory = Directory.CreateTempSubdirectory("scanner-handler-").FullName;
        public readonly ConsoleWatch _object_output = new ConsoleWatch();
        #endregion
        #region Private Fields
        private readonly Process _object_process;
        #endregion

        #region Public - Methods
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HandlerRun()
        {
            ProcessStartInfo _object_info = new ProcessStartInfo("dotnet");
            _object_info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MigrationWizardScannerJobHandler.dll"));
            _object_info.WorkingDirectory = _string_directory;
            _object_info.RedirectStandardInput = true;
            _object_info.RedirectStandardOutput = true;
            _object_process = Process.Start(_object_info);
            // Data is null when the output stream closes, so only real lines are copied.
            _object_process.OutputDataReceived += (sender, e) => { if (e.Data != null) _object_output.WriteLine(e.Data); };
            _object_process.BeginOutputReadLine();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Type(string line)
        {
            _object_process.StandardInput.WriteLine(line);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int WaitForExit()
        {
            // Waits at most 30000 ms and fails with the captured output rather than hanging the
            // test run.
            Assert.True(_object_process.WaitForExit(30000), "The handler did not exit within 30 s\n" + _object_output);
            return _object_process.ExitCode;
        }

        // The full path of a file of the repository, such as stubs/scanner.sh.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string RepoFile(string relative)
        {
            DirectoryInfo _object_dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test's output directory until the relative path exists under the
            // current directory.
            while (!File.Exists(Path.Combine(_object_dir.FullName, relative)))
                _object_dir = _object_dir.Parent;
            return Path.Combine(_object_dir.FullName, relative);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            if (!_object_process.HasExited)
                _object_process.Kill(true);
            Directory.Delete(_string_directory, true);
        }
        #endregion
    }
}
