/*
 * Drives the handler with a batch input file in two ways: once as a separate process that is typed
 * at like a user, and once in-process through ResourceManager with the console streams redirected.
 * The second test uses a single core and a mix of entries. It checks that jobs queue for the core,
 * that an entry without a Csv is skipped, and that a job whose executable cannot start still
 * releases its core.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace ScannerHandler.Tests
{
    public class BatchTests
    {
        #region Private Fields
        private readonly string _string_scanner = HandlerRun.RepoFile("stubs/scanner.sh");
        #endregion

        #region Tests
        [Fact]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunsTheBatchesOfAnInputFile()
        {
            using (HandlerRun _object_handler = new HandlerRun())
            {
                _object_handler.Type(HandlerRun.RepoFile("example/input.xml"));
                // The returned index lets the next wait look for a later prompt instead of
                // matching this one again.
                int _int_prompt = _object_handler._object_output.WaitFor("-- Enter the Process to start");
                _object_handler.Type(_string_scanner);
                // Searching from one past the first prompt makes this wait for a second occurrence
                // of the prompt.
                _object_handler._object_output.WaitFor("-- Enter the Process to start", _int_prompt + 1);
                _object_handler.Type(_string_scanner);
                _object_handler._object_output.WaitFor("Job Completed Sales");
                _object_handler._object_output.WaitFor("Job Completed Support");
                _object_handler.Type("Exit");
                Assert.Equal(0, _object_handler.WaitForExit());

                string _string_text = _object_handler._object_output.ToString();
                Assert.Contains("Job Started Sales", _string_text);
                Assert.Contains("Job Started Support", _string_text);
                // Each expected line carries one batch's csv and pst file names and its name, so
                // each batch reached the scanner with its own values.
                Assert.Contains("scanner: sales.csv,sales.pst,secret,Sales,True", _string_text);
                Assert.Contains("scanner: support.csv,support.pst,secret,Support,True", _string_text);
            }
        }

        [Fact]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueuedJobWaitsForAFreeCoreAndAJobThatCannotStartFreesItsCore()
        {
            string _string_input = Path.GetTempFileName();
            TextReader _object_in = Console.In;
            TextWriter _object_out = Console.Out;
            ConsoleWatch _object_output = new ConsoleWatch();
            try
            {
                File.WriteAllText(_string_input, "<Inputs><process Corecount=\"1\" ExeToStart=\"scanner\" /><MailClient password=\"pw\" />"
                    + "<entry Name=\"First\" Csv=\"first.csv\" ProductionFilename=\"first.pst\" />"
                    + "<entry Name=\"NoCsv\" ProductionFilename=\"nocsv.pst\" />"
                    + "<entry Name=\"Second\" Csv=\"second.csv\" ProductionFilename=\"second.pst\" />"
                    + "<entry Name=\"Third\" Csv=\"third.csv\" ProductionFilename=\"third.pst\" /></Inputs>");
                // One line for each prompt. Going by the asserts, First and Third get the stub and
                // Second gets a path that does not exist, while NoCsv is expected to take no line.
                Console.SetIn(new StringReader(_string_scanner + "\nmissing-scanner\n" + _string_scanner + "\n"));
                Console.SetOut(_object_output);

                ResourceManager _object_manager = new ResourceManager();
                _object_manager.Init(_string_input);
                // EnqueJobs runs on another task so this thread can wait with WaitFor's 30 s
                // limit, however long EnqueJobs itself runs.
                System.Threading.Tasks.Task.Run(() => _object_manager.EnqueJobs(_string_input));
                _object_output.WaitFor("Job Completed Third");

                string _string_text = _object_output.ToString();
                Assert.DoesNotContain("Job Started Second", _string_text);
                // With one core, Third may start only after First has completed, so First's
                // completion must appear in the text before Third's start.
                Assert.Contains("Job Completed First", _string_text.Substring(0, _string_text.IndexOf("Job Started Third")));
                Assert.DoesNotContain("NoCsv", _string_text);
            }
            finally
            {
                // Console streams are process-wide, so they are restored even when an assertion
                // fails.
                Console.SetIn(_object_in);
                Console.SetOut(_object_out);
                File.Delete(_string_input);
            }
        }
        #endregion
    }
}
