/*
 * Schedules workflow jobs on two timers. A retrieval timer checks jobs out into an in-memory
 * queue, and a dispatcher timer hands queued jobs to worker objects, bounded by a pool size. The
 * constructor reads intervals, pool size, event-log names and SMTP settings from appSettings. It
 * then registers the event log and scans DLLs to build the component and worker registries that
 * dispatch relies on. Start resets the queue and creates both timers; Stop clears the queue and
 * halts them. Start, Stop, both timer handlers and the start, finish, error and cancel callbacks
 * take the same mutex before touching the shared queue, maps and running-worker count.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Reflection;
using System.Configuration;
using System.Threading;
using System.Diagnostics;
using System.IO;

using DO.Workflows;
using BLL.Workflows;


namespace BLL.Workers
{
    /// <summary>
    /// Dispatcher Service to check out jobs to query agent in need
    /// </summary>
    public partial class JobDispatcherService
    {
        /// <summary>
        /// Named system mutex, so other processes that open the name JobQueue can share it with
        /// this one. A Mutex is reentrant for its owner: each WaitOne by the owning thread needs
        /// its own matching ReleaseMutex.
        /// </summary>
        private readonly Mutex _SyncObj;
        /// <summary>
        /// Set by Start and cleared by Stop; both timer handlers check it before recreating their
        /// timer.
        /// </summary>
        private bool _IsActive;
        
        /// <summary>
        /// Milliseconds from the end of one retrieval run to the next, since the handler builds a
        /// fresh timer after each run; JobRetrievalInterval overrides it.
        /// </summary>
        private readonly int RETRIEVAL_INTERVAL = 60000;
        /// <summary>
        /// Milliseconds between dispatcher ticks, counted from when the previous tick recreated its
        /// timer; JobDispatcherInterval overrides it.
        /// </summary>
        private readonly int DISPATCHER_INTERVAL = 5000;
        /// <summary>
        /// Upper bound on _OngoingWorkerCount for starting new jobs; not readonly because
        /// StartDispatcher reloads it from the JobPool setting.
        /// </summary>
        private int JOB_POOL = 4;

        /// <summary>
        /// SMTP settings used for failure mail in the error callback; each stays null or false when
        /// its key is absent.
        /// </summary>
        private readonly string _SMTPServerName;
        private readonly string _FromEmailAddress;
        private readonly string _UserName;
        private readonly string _Password;
        private readonly bool _RequireAuthentication;
        private readonly bool _EnableSSL;

        /// <summary>
        /// Event log name and source; the EventLogName and EventLogSource settings replace them.
        /// </summary>
        private readonly string EVENT_NAME = "JOB DISPATCHER";
        private readonly string EVENT_SOURCE = "DispatcherService";
        private EventLog _Log;

        private System.Timers.Timer _RetrievalTimer;
        private System.Timers.Timer _DispatcherTimer;

        /// <summary>
        /// Concrete component types and one worker instance per component type, both keyed by
        /// simple type name without namespace.
        /// </summary>
        private Dictionary<string, Type> _Components;
        private Dictionary<string, IWorker> _Workers;

        /// <summary>
        /// Holds jobs checked out and not yet finished, erred or cancelled; RemoveJobFromMemory
        /// clears one job from all three maps together.
        /// </summary>
        private readonly Dictionary<Guid, Job> _Jobs;                       // key: job ID, value: job
        private readonly Dictionary<Guid, Guid> _ComponentJobMaps;          // key: component ID, value: job ID
        private readonly Dictionary<Guid, IWorker> _JobWorkMaps;            // key: job ID, value: worker instance
        /// <summary>
        /// Workers started and not yet reported as finished, fatally erred or cancelled; those
        /// callbacks clamp it at zero, and Start and Stop reset it.
        /// </summary>
        private int _OngoingWorkerCount;

        /// <summary>Initializes a new instance of the <see cref="JobDispatcherService"/> class.</summary>
        public JobDispatcherService()
        {
            // Not initially owned: the constructor holds nothing, and each user acquires the mutex
            // with WaitOne.
            _SyncObj = new Mutex(false, "JobQueue");

            if (ExistInConfigFile("EventLogSource"))
                EVENT_SOURCE = ConfigurationManager.AppSettings.Get("EventLogSource");
            if (ExistInConfigFile("EventLogName"))
                EVENT_NAME = ConfigurationManager.AppSettings.Get("EventLogName");
            // int.Parse throws on a non-numeric value, so a bad interval or pool setting makes
            // construction fail.
            if (ExistInConfigFile("JobRetrievalInterval")) 
                RETRIEVAL_INTERVAL = (int.Parse(ConfigurationManager.AppSettings.Get("JobRetrievalInterval")));
            if (ExistInConfigFile("JobDispatcherInterval")) 
                DISPATCHER_INTERVAL=(int.Parse(ConfigurationManager.AppSettings.Get("JobDispatcherInterval")));
            if (ExistInConfigFile("JobPool"))
                JOB_POOL = int.Parse(ConfigurationManager.AppSettings.Get("JobPool"));

            _Jobs = new Dictionary<Guid, Job>();
            _ComponentJobMaps = new Dictionary<Guid, Guid>();
            _JobWorkMaps = new Dictionary<Guid, IWorker>();
            _OngoingWorkerCount = 0;

            if (ExistInConfigFile("SmtpServer")) _SMTPServerName = ConfigurationManager.AppSettings.Get("SmtpServer");
            if (ExistInConfigFile("FromEmailAddress")) _FromEmailAddress = ConfigurationManager.AppSettings.Get("FromEmailAddress");
            if (ExistInConfigFile("EmailUserName")) _UserName = ConfigurationManager.AppSettings.Get("EmailUserName");
            if (ExistInConfigFile("EmailPassword")) _Password = ConfigurationManager.AppSettings.Get("EmailPassword");
            // bool.Parse accepts true or false in any letter case and throws on anything else,
            // failing construction.
            if (ExistInConfigFile("RequireAuthentication")) _RequireAuthentication = bool.Parse(ConfigurationManager.AppSettings.Get("RequireAuthentication"));
            if (ExistInConfigFile("EnableSSL")) _EnableSSL = bool.Parse(ConfigurationManager.AppSettings.Get("EnableSSL"));
           
            // _Log must exist before any timer or worker callback runs, since they all write
            // through it.
            RegisterEventLog();
            RegisterComponentsAndWorkers();
        }

        private void RegisterEventLog()
        {
            // The source is created only when absent, so later starts reuse it.
            if (!EventLog.SourceExists(EVENT_SOURCE))
            {
                System.Diagnostics.EventLog.CreateEventSource(EVENT_SOURCE, EVENT_NAME);
            }
            // "." names the local machine.
            _Log = new EventLog(EVENT_NAME, ".", EVENT_SOURCE);
            // Caps the log at 4096 KB and lets new entries overwrite old ones when it is full.
            _Log.MaximumKilobytes = 4096;
            _Log.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 7);
        }

        private void RegisterComponentsAndWorkers()
        {
            _Components = new Dictionary<string, Type>();
            _Workers = new Dictionary<string, IWorker>();

            // Starts at the folder holding the assembly that defines WorkflowComponentBase and
            // climbs to the nearest folder, itself included, named assembly in any letter case.
            // Example: from Assembly/bin it stops at Assembly.
            DirectoryInfo tmpdir = new DirectoryInfo(Path.GetDirectoryName(typeof(WorkflowComponentBase).Assembly.Location));
            while (tmpdir.Name.ToLower() != "assembly" && tmpdir.Parent != null)
            {
                tmpdir = tmpdir.Parent;
            }
            // When the root is reached with no match, no DLLs are scanned and both registries stay
            // empty, so every later worker lookup fails.
            if (tmpdir.Name.ToLower() == "assembly")
            {
                // Every DLL under that folder, subfolders included, is loaded and its types
                // inspected.
                FileInfo[] tmpfiles = tmpdir.GetFiles("*.dll", SearchOption.AllDirectories);
                foreach (FileInfo tmpfile in tmpfiles)
                {
                    try
                    {
                        Assembly tmpa = Assembly.LoadFile(tmpfile.FullName);
                        Type[] tmpTypes = tmpa.GetTypes();
                        foreach (Type tmpType in tmpTypes)
                        {
                            // Keys are simple names, so two component classes with the same name
                            // in different namespaces collide; Add then throws and the empty catch
                            // drops the remaining types of that DLL.
                            if (tmpType.IsSubclassOf(typeof(WorkflowComponentBase)) && !tmpType.IsAbstract)
                                _Components.Add(tmpType.Name, tmpType);

                            // Matched by interface name. Activator needs a public parameterless
                            // constructor, otherwise it throws and the rest of that DLL is
                            // skipped.
                            if (tmpType.GetInterface(typeof(IWorker).FullName) != null && !tmpType.IsAbstract)
                            {
                                // Each worker type is instantiated once here, with its handlers. That
                                // single instance is what every job of its component type receives later.
                                IWorker tmpWorker = (IWorker)Activator.CreateInstance(tmpType);
                                tmpWorker.WorkerCancelledEvent += new WorkerCancelled(workerInstance_WorkerCancelledEvent);
                                tmpWorker.WorkerErredEvent += new WorkerHasError(workerInstance_WorkerErredEvent);
                                tmpWorker.WorkerFinishedEvent += new WorkerFinished(workerInstance_WorkerFinishedEvent);
                                tmpWorker.WorkerStartedEvent += new WorkerStarted(workerInstance_WorkerStartedEvent);
                                tmpWorker.WorkerStatusChangedEvent += new WorkerStatusChanged(workerInstance_WorkerStatusChangedEvent);
                                // Keyed by the name of the component type the worker serves;
                                // CreateWorkerAndSetInstruction finds it through the runtime type
                                // name of the job's component.
                                _Workers.Add(tmpWorker.ComponentType.Name, tmpWorker);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// True when the key is present, even if its value is empty.
        /// </summary>
        private bool ExistInConfigFile(string key)
        {
            if (System.Configuration.ConfigurationManager.AppSettings[key] != null) return true;
            else return false;
        }

        /// <summary>
        /// Starts this instance of the dispatcher service.
        /// </summary>
        public void Start()
        {
            // Held through the reset and timer creation, so a tick cannot read the queue halfway
            // through.
            _SyncObj.WaitOne();
            try
            {
                _OngoingWorkerCount = 0;
                _Jobs.Clear();

                // Each timer first fires one full interval after this call.
                StartRetrieval();
                StartDispatcher();

                _IsActive = true;
            }
            finally
            {
                _SyncObj.ReleaseMutex();
            }
        }

        private void StartRetrieval()
        {

            // The timer is replaced rather than restarted; RetrieveJobs calls this after every
            // run, so each run gets a fresh timer.
            if (_RetrievalTimer != null) _RetrievalTimer.Dispose();

            GC.Collect();
            GC.WaitForFullGCComplete();

            _RetrievalTimer = new System.Timers.Timer(RETRIEVAL_INTERVAL);
            _RetrievalTimer.Enabled = true;
            _RetrievalTimer.Elapsed += new System.Timers.ElapsedEventHandler(RetrieveJobs);
            _RetrievalTimer.Start();
        }

        private void StartDispatcher()
        {
            // JOB_POOL is read again on every dispatcher restart, which happens after every tick.
            if (ExistInConfigFile("JobPool"))
                JOB_POOL = int.Parse(ConfigurationManager.AppSettings.Get("JobPool"));

            if (_DispatcherTimer != null) _DispatcherTimer.Dispose();
            _DispatcherTimer = null;

            GC.Collect();
            GC.WaitForFullGCComplete();

            _DispatcherTimer = new System.Timers.Timer(DISPATCHER_INTERVAL);
            _DispatcherTimer.Enabled = true;
            _DispatcherTimer.Elapsed += new System.Timers.ElapsedEventHandler(DispatchJobs);
            _DispatcherTimer.Start();
        }

        /// <summary>
        /// True after Start; false before the first Start and after Stop.
        /// </summary>
        public bool IsActive
        {
            get { return _IsActive; }
        }

        /// <summary>
        /// Stops this instance of the dispatcher service.
        /// </summary>
        public void Stop()
        {
            _SyncObj.WaitOne();
            try
            {
                _OngoingWorkerCount = 0;
                _Jobs.Clear();

                // Start must have run before Stop, since the timers are created there and these
                // calls dereference them.
                StopRetrieval();
                StopDispatcher();

                _IsActive = false;
            }
            finally
            {
                _SyncObj.ReleaseMutex();
            }
        }

        /// <summary>
        /// Stops the retrieval.
        /// </summary>
        public void StopRetrieval()
        {
            // Also called by RetrieveJobs at the start of each run, so runs never overlap.
            _RetrievalTimer.Stop();
        }

        /// <summary>
        /// Stops the dispatcher.
        /// </summary>
        public void StopDispatcher()
        {
            _DispatcherTimer.Stop();
        }
    }
}
