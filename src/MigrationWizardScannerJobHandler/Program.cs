/*
 * Reads XML job lists named on the console and runs one external process per listed entry, each
 * pinned to one logical processor. Main passes the first file name to ResourceManager.Init, which
 * sizes a pool of CPUCore slots, then feeds that same file and each later console line to
 * EnqueJobs until 'Exit' is entered. EnqueJobs turns each entry element into a Job and queues it.
 * ProcessJob, holding a lock on the job queue, hands the next job to the first idle core. When a
 * started process exits, its Job frees the core and raises OnJobCompleted, which dispatches the
 * next queued job and wakes the waiting EnqueJobs call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Threading;

using System.Collections.ObjectModel;
using System.Xml.Linq;
using Logger;

namespace ScannerHandler
{
    class Program
    {
        #region Logger Variables
        /// <summary>
        /// Single static logger shared by every class in this file for all caught exceptions.
        /// </summary>
        internal static ExceptionLogger _object_LogFile = new ExceptionLogger("NSF_To_PST Main()");
        #endregion
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Main(string[] args)
        {
            Console.WriteLine("\n\n");
            Console.WriteLine("------------------ PrinoVex Mail Migration Wizard -------------------------");
            Console.WriteLine("__________________________________________________________________________");
            Console.WriteLine("\n\n-- Enter Input data file. \n\n\t(The xml file is required with the scanning input details.)");
            Console.WriteLine("\n-- Enter 'Exit' to close");

            try
            {
                string xml_file_name = "";
                
                xml_file_name = Console.ReadLine();
                // The core pool is sized only here, from the first file; later files reuse that
                // pool and do not re-read Corecount.
                ResourceManager manager = new ResourceManager();
                manager.Init(xml_file_name);

                // The first pass enqueues the file already given to Init. Each EnqueJobs call
                // returns once its queue has drained, and only then is the next line read.
                do
                {
                    manager.EnqueJobs(xml_file_name);
                    xml_file_name = Console.ReadLine();
                }
                while (xml_file_name.ToUpper().Equals("EXIT") != true);
                    
            }
            catch (Exception exp)
            {
                _object_LogFile.LogError("Main", " -- EnqueJobs --> ", exp);
            }
        }
    }

    public class ResourceManager
	{
		#region Private Fields
		private string _CLASS_NAME = " ResourceManager ";
		private ObservableCollection<int> Cores = new ObservableCollection<int>();
		/// <summary>
		/// Built once by Init with indexes 0..n-1. ProcessJob scans it in order, so the
		/// lowest-numbered idle core is always chosen first.
		/// </summary>
		private List<CPUCore> CPUResources;
		/// <summary>
		/// Used both as the lock guarding the queue and as the monitor that EnqueJobs waits on and
		/// ProcessJob pulses.
		/// </summary>
		private Queue<Job> Jobs;
		#endregion

		#region Public - Methods
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Init(string xml)
		{
            Metainfo _object_metainfo = null;
            int _int_cores = 0;
			try
			{
				CPUResources = new List<CPUCore>();
				Jobs = new Queue<Job>();

                _object_metainfo = InitProcessInfo(xml);

                if (_object_metainfo != null)
                    _int_cores = _object_metainfo.CoreNumber;
                
                // Zero covers three cases: a null Metainfo, a missing or empty Corecount, and an
                // explicit Corecount of 0. For example, Corecount="4" creates cores 0 to 3, while
                // Corecount="0" on an 8-processor machine creates cores 0 to 7.
                if (_int_cores == 0)
                    _int_cores = Environment.ProcessorCount;

                for (int cnt = 0; cnt < _int_cores; cnt++)
					CPUResources.Add(new CPUCore(cnt));
			}
			catch (Exception exc)
			{
                Program._object_LogFile.LogError(_CLASS_NAME, " -- Init --> ", exc);
            }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddJob(string Name, NodeEntry nodeEntry)
		{
			Job _object_job = null;
			try
			{
				// The Job constructor's empty NodeEntry is replaced here with the parsed entry,
				// whose fields build the child process arguments.
				_object_job = new Job(Name);
				_object_job.NodeEntry = nodeEntry;
				lock (Jobs) Jobs.Enqueue(_object_job);
				// Dispatches at once if a core is idle; otherwise the job waits in the queue until
				// a completion calls ProcessJob.
				ProcessJob();
			}
			catch (Exception exc)
			{
                Program._object_LogFile.LogError(_CLASS_NAME, " -- AddJob --> ", exc);
            }
		}

		#endregion
		#region Private - Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ProcessJob()
		{
            Console.WriteLine("\nJob Processing");
			try
			{
                // Monitor locks are reentrant, so the recursive call below and the completion path
                // can take this lock on the same thread.
                lock (Jobs)
                {
                    CPUCore core = CPUResources.FirstOrDefault(c => c.IsBusy == false);

                    if (core != null && Jobs.Count > 0)
                    {
                        Job myJob = Jobs.Dequeue();
                        myJob.OnJobCompleted += new JobCompletedEventHandler(JobToProcess_OnJobCompleted);
                        myJob.Execute(core);
                        // Execute clears IsBusy again only when the process failed to start. The
                        // recursion then offers the same core to the next queued job, and the
                        // failed job is not requeued.
                        if (core.IsBusy == false) ProcessJob();
                    }
                    // Wakes EnqueJobs so it can recheck whether the queue is empty.
                    Monitor.PulseAll(Jobs);
                }
            }
			catch (Exception exc)
			{
                Program._object_LogFile.LogError(_CLASS_NAME, " -- ProcessJob --> ", exc);
            }
		}


		/// <summary>
		/// Runs on the thread that raised the process's Exited event, after the Job has already
		/// marked its core idle.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void JobToProcess_OnJobCompleted(Job Sender)
		{
			try
			{
				ProcessJob();
			}
			catch (Exception exc)
			{
                Program._object_LogFile.LogError(_CLASS_NAME, " -- JobToProcess_OnJobCompleted --> ", exc);
            }
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnqueJobs(string fileName)
        {
            List<NodeEntry> _list_NodeEntries = null; 

            try
            {
                _list_NodeEntries = ProcessXml(fileName);
                if (_list_NodeEntries != null)
                {
                    for (int index = 0; index < _list_NodeEntries.Count; index++)
                    {
                        
                        AddJob(_list_NodeEntries[index]._string_batch, _list_NodeEntries[index]);
                    }
                }
                // Monitor.Wait releases the lock while blocked. The loop ends when every job has
                // been dequeued, not when every process has finished. With no cores the wait is
                // skipped, leaving jobs queued.
                lock (Jobs)
                    while (Jobs.Count > 0 && CPUResources.Count > 0)
                        Monitor.Wait(Jobs);
            }
            catch (Exception exc)
            {
                Program._object_LogFile.LogError(_CLASS_NAME, " -- EnqueJobs --> ", exc);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        Metainfo InitProcessInfo(string xmlfile)
        {
            XDocument _object_xdoc = null;
            XElement _object_process = null;
            Metainfo _object_meta = null;


            try
            {
                _object_xdoc = XDocument.Load(xmlfile);
                _object_meta = new Metainfo();

                // If the Inputs/process element or one of its attributes is missing, the null
                // dereference is logged. The Metainfo is still returned with whatever was set
                // before the failure. A failed load returns null instead.
                _object_process = _object_xdoc.Descendants("Inputs").Descendants("process").FirstOrDefault();
                if (!(String.IsNullOrEmpty(_object_process.Attribute("Corecount").Value)))
                    _object_meta.CoreNumber = Convert.ToInt16(_object_process.Attribute("Corecount").Value);
                _object_meta.application = _object_process.Attribute("ExeToStart").Value;
            }
            catch (Exception exc)
            {
                Program._object_LogFile.LogError(_CLASS_NAME, " -- InitProcessInfo --> ", exc);
            }

            return _object_meta;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        List<NodeEntry> ProcessXml(string xmlfile)
        {
            XDocument _object_xdoc = null;
            List<NodeEntry> _list_NodeEntries = null;
            IEnumerable<XElement> _object_archives = null;
            NodeEntry internalNodeEntry = null;
            XElement _object_mailclient = null;

            try
            {
                // The list is created only after a successful load, so an unreadable file yields
                // null, which EnqueJobs checks.
                _object_xdoc = XDocument.Load(xmlfile);
                _list_NodeEntries = new List<NodeEntry>();

                _object_mailclient = _object_xdoc.Descendants("Inputs").Descendants("MailClient").FirstOrDefault();

                _object_archives = _object_xdoc.Descendants("Inputs").Descendants("entry");
                

                foreach (XElement _object_node in _object_archives)
                {
                    // The per-entry try skips any entry missing Name, Csv or ProductionFilename,
                    // because Add runs last. A missing MailClient element makes every entry fail
                    // this way.
                    try
                    {
                        internalNodeEntry = new NodeEntry();
                        internalNodeEntry._string_batch = _object_node.Attribute("Name").Value;
                        internalNodeEntry._string_csv = _object_node.Attribute("Csv").Value;
                        internalNodeEntry._string_pst_name = _object_node.Attribute("ProductionFilename").Value;
                        internalNodeEntry._password = _object_mailclient.Attribute("password").Value;
                        _list_NodeEntries.Add(internalNodeEntry);
                    }
                    catch (Exception exc)
                    {
                        Program._object_LogFile.LogError(_CLASS_NAME, " -- ProcessXml --> While traversing the Batch ", exc);
                    }
                }
            }
            catch (Exception exc)
            {
                Program._object_LogFile.LogError(_CLASS_NAME, " -- ProcessXml --> ", exc);
            }

            return _list_NodeEntries;
        }
        #endregion
        /// <summary>
        /// Set to Init by the Job constructor, to Processing after the process starts and to
        /// Completed by the Exited handler.
        /// </summary>
        public enum JobStatus
        {
            Init,
            Processing,
            Completed
        }

        #region Events Declaration
        public delegate void JobCompletedEventHandler(Job Sender);
        public delegate void JobStartedEventHandler(Job Sender);
        #endregion
        #region Child Classes

        /// <summary>
        /// Number is the bit index used for the processor affinity mask; IsBusy is set by Job and
        /// read by ProcessJob.
        /// </summary>
        public class CPUCore
        {
            #region Public - Constructor
            [MethodImpl(MethodImplOptions.NoInlining)]
            public CPUCore(int Number)
            {
                this.Number = Number;
                IsBusy = false;
            }
            #endregion
            #region Public - Properties
            public int Number { get; private set; }
            public bool IsBusy { get; set; }
            #endregion
        }
        public class Metainfo
        {
            /// <summary>
            /// Zero means Init falls back to Environment.ProcessorCount.
            /// </summary>
            public int CoreNumber;
            public string application;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public Metainfo()
            {
                CoreNumber = 0;
                application = string.Empty;
            }
        }


        public class Job
        {
            #region Private Fields
            private string _CLASS_NAME = " Job ";
            #endregion
            #region Public - Constructor
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Job(string Name)
            {
                this.Name = Name;
                this.NodeEntry = new NodeEntry();
                Status = JobStatus.Init;
            }
            #endregion

            #region Public - Properties
            public string Name { get; private set; }
            public JobStatus Status;
            public Process AssociatedProcess;
            public DateTime StartedOn { get; private set; }
            public DateTime CompletedOn { get; private set; }
            public CPUCore CPUCore;

            public  NodeEntry NodeEntry;
            #endregion

            #region Public - Events
            public event JobCompletedEventHandler OnJobCompleted;
            public event JobStartedEventHandler OnJobStarted;
            #endregion
            #region Public - Methods

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Execute(CPUCore ToExecuteOnCPUCore)
            {
                String _string_processAndArgs = null;
                bool _bool_started = false;
                try
                {
                    // The core is marked busy before anything can fail, so ProcessJob cannot hand
                    // it to a second job meanwhile.
                    this.CPUCore = ToExecuteOnCPUCore;
                    this.CPUCore.IsBusy = true;
                    AssociatedProcess = new Process();
                    // The executable is read from the console for every job, while the caller
                    // still holds the queue lock, so other dispatches block until a line is
                    // entered.
                    Console.WriteLine("-- Enter the Process to start");
                    _string_processAndArgs = Console.ReadLine();
                    // All five fields form one quoted, comma-separated argument with a trailing
                    // space before the closing quote. For example, the fields a.csv, out.pst, pw,
                    // B1 and true give "a.csv,out.pst,pw,B1,True ".
                    AssociatedProcess.StartInfo = new ProcessStartInfo(_string_processAndArgs, "\"" + this.NodeEntry._string_csv + "," + this.NodeEntry._string_pst_name + "," + this.NodeEntry._password + "," + this.NodeEntry._string_batch + "," + this.NodeEntry._merge.ToString() + " \"");
                    // Without this, the Exited event would not fire and the core would never be
                    // freed.
                    AssociatedProcess.EnableRaisingEvents = true;
                    AssociatedProcess.Exited += new EventHandler(AssociatedProcess_Exited);
                    _bool_started = AssociatedProcess.Start();
                    // Example: core 2 gives mask 1 << 2 = 4, binary 100, which allows only the
                    // third logical processor. The mask is applied after Start, so the process
                    // briefly runs unpinned.
                    AssociatedProcess.ProcessorAffinity = (System.IntPtr)(1L << this.CPUCore.Number);

                    Status = JobStatus.Processing;
                    StartedOn = DateTime.Now;
                    Console.WriteLine("\nJob Started {0}", Name);
                    if (OnJobStarted != null) OnJobStarted(this);
                }
                catch (Exception exc)
                {
                    Program._object_LogFile.LogError(_CLASS_NAME, " -- Execute --> ", exc);
                    // A throw after a successful start leaves the core busy, because the Exited
                    // handler will release it later.
                    if (_bool_started == false) this.CPUCore.IsBusy = false;
                }
            }




            #endregion
            #region Private - Methods
            [MethodImpl(MethodImplOptions.NoInlining)]
            void AssociatedProcess_Exited(object sender, EventArgs e)
            {
                try
                {
                    Status = JobStatus.Completed;
                    CompletedOn = DateTime.Now;
                    this.CPUCore.IsBusy = false;
                    Console.WriteLine("Job Completed {0}", Name);
                    // Subscribed by ProcessJob; this call chains into dispatching the next queued
                    // job.
                    if (OnJobCompleted != null) OnJobCompleted(this);
                }
                catch (Exception exc)
                {
                    Program._object_LogFile.LogError(_CLASS_NAME, " -- AssociatedProcess_Exited --> ", exc);
                }
            }
            #endregion
        }
        public class NodeEntry
        {
            public NodeEntry()
            {
                _string_csv = string.Empty;
                _string_batch = string.Empty;
                _string_pst_name = string.Empty;
                // ProcessXml never sets this field, so jobs built from XML always pass True.
                _merge = true;
                _password = string.Empty;
            }

            public string _string_csv;
            public string _string_batch;
            public string _string_pst_name;
            public bool _merge;
            public string _password;
        }
        #endregion
    }
}
