/*
 * Runs the workflow engine as two self-rescheduling timers that share one cache of workflow
 * designs. The retrieval timer reloads all designs from the store and caches those whose trigger
 * can run. The dispatcher timer asks each cached design's trigger to fire, and for each output it
 * returns it stores a run and its jobs with their dependencies through WorkflowManager. Both tick
 * handlers stop their own timer, do their work under a lock on the cache, and recreate the timer
 * only while the service is active, so their work never overlaps, with each other or with Stop.
 * Errors go to a Windows event log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using DO.Workflows;
using System.Diagnostics;
using System.Configuration;
using BLL.Workflows;

namespace BLL.Workers {
    public class WorkflowService {
        /// <summary>
        /// Set by Start and cleared by Stop; the finally block of each tick handler reads it to
        /// decide whether to recreate its timer.
        /// </summary>
        bool _IsActive;
        /// <summary>
        /// Cached designs keyed by WorkflowID, written only by retrieval and read by dispatch; the
        /// same object is the lock shared by both tick handlers and Stop, so it must not be
        /// replaced.
        /// </summary>
        Dictionary<Guid, WorkflowDesign> _AllWorkflowDesigns;
        Timer _WorkflowRetrievalTimer;
        Timer _WorkflowDispatcherTimer;

        /// <summary>
        /// Intervals are in milliseconds, as System.Timers.Timer takes them; app settings read in
        /// the constructor can override both defaults.
        /// </summary>
        int _DispatcherTimeInterval = 30000; // 30 seconds
        int _RetrievalTimeInterval = 300000;  // 5 minutes

        string _LogName = "WORKFLOW ENGINE";
        string _LogSource = "WorkflowService";

        EventLog _EventLog;

        /// <summary>
        /// Setting an interval changes only the field; a running timer keeps its old interval until
        /// a tick handler or Start creates a new timer.
        /// </summary>
        public int DispatcherInterval {
            get { return _DispatcherTimeInterval; }
            set { _DispatcherTimeInterval = value; }
        }

        public int RetrievalInterval {
            get { return _RetrievalTimeInterval; }
            set { _RetrievalTimeInterval = value; }
        }

        public WorkflowService() {
            // Each setting overrides its default only when present; int.Parse throws on a
            // non-numeric value, which makes construction fail.
            if (System.Configuration.ConfigurationManager.AppSettings["WorkflowRetrievalInterval"] != null)
                _RetrievalTimeInterval = int.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("WorkflowRetrievalInterval"));

            if (System.Configuration.ConfigurationManager.AppSettings["WorkflowDispatcherInterval"] != null)
                _DispatcherTimeInterval = int.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("WorkflowDispatcherInterval"));

            if (System.Configuration.ConfigurationManager.AppSettings["EventLogName"] != null)
                _LogName = System.Configuration.ConfigurationManager.AppSettings.Get("EventLogName");

            if (System.Configuration.ConfigurationManager.AppSettings["EventLogSource"] != null)
                _LogSource = System.Configuration.ConfigurationManager.AppSettings.Get("EventLogSource");

            // Registered here so that _EventLog is set before Start lets any tick reach
            // LogErrorMessage.
            RegisterEventLog();

            _AllWorkflowDesigns = new Dictionary<Guid, WorkflowDesign>();
        }

        private void RegisterEventLog() {
            // Registers the source under _LogName only when that source does not yet exist on this
            // machine.
            if (!EventLog.SourceExists(_LogSource)) {
                EventLog.CreateEventSource(_LogSource, _LogName);
            }
            _EventLog = new EventLog(_LogName, ".", _LogSource);
            // Caps the log at 4096 KB and lets new entries overwrite old ones when it is full, so
            // writes keep succeeding on a full log.
            _EventLog.MaximumKilobytes = 4096;
            _EventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 7);

        }
        public void Start() {
            // Both timers start before _IsActive is set; their first ticks come one interval
            // later, and each tick restarts its timer only if the flag is true by then.
            StartRetrieval();
            StartDispatcher();
            _IsActive = true;

        }

        public void Stop() {
            // Under the lock that a tick holds until it has restarted its timer, so that every
            // tick either sees the service stopped or is stopped by this.
            lock (_AllWorkflowDesigns) {
                StopRetrieval();
                StopDispatcher();
                _IsActive = false;
            }
        }

        public bool IsActive {
            get {
                return _IsActive;
            }
        }

        private void StartRetrieval() {
            // Recreating the timer instead of restarting it leaves each timer with exactly one
            // Elapsed handler, attached only to the new instance. When called from a tick, this
            // disposes the timer that raised that tick.
            if (_WorkflowRetrievalTimer != null) {
                _WorkflowRetrievalTimer.Dispose();
                _WorkflowRetrievalTimer = null;
            }
            // A blocking full collection runs on the calling thread each time a timer is
            // recreated, which on a tick is the timer's thread-pool thread.
            GC.Collect();
            GC.WaitForFullGCComplete();

            _WorkflowRetrievalTimer = new Timer(_RetrievalTimeInterval);
            // Setting Enabled already starts the timer, and Start below has the same effect; the
            // timer auto-resets, but each handler stops it at once and replaces it when done.
            _WorkflowRetrievalTimer.Enabled = true;
            _WorkflowRetrievalTimer.Elapsed += new ElapsedEventHandler(SynchronizeWorkflowsFromStore);
            _WorkflowRetrievalTimer.Start();
        }

        private void StartDispatcher() {
            if (_WorkflowDispatcherTimer != null) {
                _WorkflowDispatcherTimer.Dispose();
                _WorkflowDispatcherTimer = null;
            }
            GC.Collect();
            GC.WaitForFullGCComplete();

            _WorkflowDispatcherTimer = new Timer(_DispatcherTimeInterval);
            _WorkflowDispatcherTimer.Enabled = true;
            _WorkflowDispatcherTimer.Elapsed += new ElapsedEventHandler(DispatchWorkflows);
            _WorkflowDispatcherTimer.Start();
        }

        private void StopRetrieval() {
            // Stop only halts the current timer; that timer is disposed by the next
            // StartRetrieval.
            _WorkflowRetrievalTimer.Stop();
        }

        private void StopDispatcher() {
            _WorkflowDispatcherTimer.Stop();
        }

        private void SynchronizeWorkflowsFromStore(object sender, ElapsedEventArgs e) {
            // Stopped before taking the lock so this timer raises no further ticks while a slow
            // load runs; because the finally block creates a new timer, the next load begins one
            // full interval after this one ends.
            StopRetrieval();
            lock (_AllWorkflowDesigns) {
                try {

                    // Every design is reloaded on each tick; if this call throws, the outer catch
                    // logs it and the cache stays as it was.
                    List<WorkflowDesign> allWorkflows = WorkflowManager.GetAllWorkflows();

                    if (_AllWorkflowDesigns == null)
                        _AllWorkflowDesigns = new Dictionary<Guid, WorkflowDesign>();

                    // Designs are added or refreshed here, never removed, so a cached design is
                    // the copy last loaded.
                    if (allWorkflows != null && allWorkflows.Count > 0) {
                        foreach (WorkflowDesign wfDesign in allWorkflows) {
                            try {
                                // If looking up one design's trigger throws, only the message is
                                // logged and the loop goes on to the next design.
                                WorkflowTrigger trigger = WorkflowManager.GetWorkflowTriggerByWorkflow(wfDesign);

                                if (trigger != null && trigger.CanRun()) {

                                    // Only designs whose trigger could run at load time are cached
                                    // or refreshed; a design whose trigger later becomes runnable is
                                    // picked up on a later retrieval.
                                    _AllWorkflowDesigns[wfDesign.WorkflowID] = wfDesign;
                                }
                            }
                            catch (Exception ex) {
                                LogErrorMessage(ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    LogErrorMessage("Error while loading workflows: " + ex.ToString());
                    LogErrorMessage(ex.StackTrace);
                }
                finally {
                    // Runs even after an error, but only while the service is active; after Stop
                    // the timer stays stopped.
                    if (_IsActive) StartRetrieval();
                }
            }
        }

        private void DispatchWorkflows(object sender, ElapsedEventArgs e) {
            // The dispatcher is restarted in the finally block, unless Stop came meanwhile, so the
            // next tick always follows the end of this pass by one full interval, even after an
            // error.
            StopDispatcher();
            lock (_AllWorkflowDesigns) {

                try {

                    // Retrieval, the only writer of the cache, needs the same lock, so the set
                    // cannot change while this loop enumerates it.
                    if (_AllWorkflowDesigns != null && _AllWorkflowDesigns.Count > 0) {
                        foreach (WorkflowDesign wfDesign in _AllWorkflowDesigns.Values) {

                            try {

                                // The trigger is fetched again on every tick instead of being kept
                                // with the cached design.
                                WorkflowTrigger trigger = WorkflowManager.GetWorkflowTriggerByWorkflow(wfDesign);
                                if (trigger != null && trigger.CanRun()) {
                                    // obtain the trigger instruction
                                    WorkflowTriggerInstructionBase instruction = (WorkflowTriggerInstructionBase)trigger.Instruction;
                                    // ProcessTrigger may replace the instruction through ref; a
                                    // null result means the trigger did not fire, and then nothing
                                    // is saved or reset.
                                    ResultBase[] fireOutputs = trigger.ProcessTrigger(ref instruction);
                                    if (fireOutputs != null) {
                                        // workflow was triggerred
                                        trigger.Instruction = instruction;
                                        #region create a run and its corresponding jobs to be dispatched and save it to the DB
                                        // Each output gets its own run and job set, so a trigger
                                        // that returns three outputs creates three runs of this
                                        // design in one tick.
                                        foreach (ResultBase output in fireOutputs) {
                                            OnWorkflowTriggerFired(wfDesign, trigger, output);
                                        }
                                        #endregion


                                        // With a Span of one hour and a fire at 10:00, LastRunTime
                                        // becomes 10:00 and NextRunTime 11:00. Both are read from
                                        // the clock after the runs have been created.
                                        DateTime now = DateTime.Now;
                                        instruction.LastRunTime = now;
                                        // calculate the next run time -- for duration or timed based triggers
                                        instruction.NextRunTime = now.Add(instruction.Span);

                                        // The trigger passed here carries the processed
                                        // instruction assigned above, with its new run times.
                                        WorkflowManager.ResetWorkflowTrigger(trigger);
                                    }
                                }
                            }
                            catch(Exception ex) {
                                // A failure in one design is logged and the loop continues, so one
                                // bad trigger does not stop dispatch for the others.
                                LogErrorMessage("Error occurred in while processing workflow trigger: " + ex.ToString());
                                LogErrorMessage(ex.StackTrace);
                            }
                        }


                    }
                    
                }
                catch (Exception ex) {
                    LogErrorMessage("Error while dispatching workflow: " + ex.ToString());
                    LogErrorMessage(ex.StackTrace);
                    
                }
                finally {
                    if (_IsActive) StartDispatcher();
                }
            }
        }

        /// <summary>
        /// Invoked when a workflow's trigger is fired, this method saves the trigger output, creates a run and a list of jobs
        /// for the workflow, calculates their dependencies, passes the trigger output to the first jobs and saves the jobs.
        /// </summary>
        private void OnWorkflowTriggerFired(WorkflowDesign wfDesign, WorkflowTrigger trigger, ResultBase triggerOutput) {
            // save the output
            WorkflowManager.SaveJobOutput(triggerOutput);


            // The run is stored before its jobs, each of which carries its RunID.
            Run run = CreateRunFromWorkflow(wfDesign);


            // jobs is keyed by component ID, while instructions and outputs are keyed by the Job
            // object itself, so lookups there must use the instance taken from jobs.
            Dictionary<Guid, Job> jobs = new Dictionary<Guid, Job>(); // component => job
            Dictionary<Job, InstructionBase> instructions = new Dictionary<Job, InstructionBase>();
            Dictionary<Job, ResultBase> outputs = new Dictionary<Job, ResultBase>();

            // Disabled components get no job; connectors that start from them are passed over below.
            List<Guid> NotActivatedComponents = new List<Guid>();
            foreach (WorkflowComponentBase component in wfDesign.Components.Values) {

                // don't add the workflow trigger
                if (component.ComponentID == trigger.ComponentID)
                    continue;

                // Disabled components get no job, instruction or output; they are recorded so the
                // dependency pass can skip connectors that start from them.
                if (!component.Enabled) {
                    NotActivatedComponents.Add(component.ComponentID);
                    continue;
                }

                Guid jobid = Guid.NewGuid();
                // The component's instruction and output get the new job ID and are saved. A
                // component with no instruction or output throws here, after the run and any
                // earlier jobs' data were saved, and the dispatcher logs the error.
                InstructionBase jobInstruction = component.Instruction;
                jobInstruction.JobTicketID = jobid;
                WorkflowManager.SaveJobInstruction(jobInstruction);

                ResultBase outputResult = component.Output;
                outputResult.JobID = jobid;
                WorkflowManager.SaveJobOutput(outputResult);

                // Every job starts with no dependencies and as neither first nor last; the pass
                // below fills these in.
                Job job = new Job() {
                    JobID = jobid,
                    RunID = run.RunID,
                    ComponentID = component.ComponentID,
                    Dependencies = new List<Guid>(),
                    HasError = false,
                    IsFirstJob = false,
                    IsLastJob = false,
                    Cancelled = false,
                    Priority = System.Threading.ThreadPriority.Normal,
                    ReceiveTime = null,
                    SubmissionTime = DateTime.Now,
                    StartTime = null,
                    FinishTime = null
                };
                jobs.Add(component.ComponentID, job);
                instructions.Add(job, jobInstruction);
                outputs.Add(job, outputResult);

            }

            // calculate job dependencies
            List<Guid> keys = new List<Guid>();
            keys.AddRange(jobs.Keys);

            // Example: trigger T connects to A, and A connects to B on success and to C on
            // failure. T is skipped as a source, so A has no dependencies and is a first job. B
            // and C each depend on A's job ID, and having no outgoing connectors, both are last
            // jobs.
            foreach (Guid componentid in keys) {
                List<Guid> dependencies = new List<Guid>();

                // calculate success dependencies
                if (wfDesign.SuccessConnectors != null && wfDesign.SuccessConnectors.Count > 0) {
                    foreach (Guid srcComponentID in wfDesign.SuccessConnectors.Keys) {
                        
                        // Edges leaving the trigger or a disabled component are not dependencies;
                        // neither has a job.
                        if (srcComponentID == trigger.ComponentID || NotActivatedComponents.Contains(srcComponentID)) continue;
                        // jobs[srcComponentID] requires that every enabled source other than the
                        // trigger has a job; it throws if a connector names a component missing
                        // from the design.
                        if (wfDesign.SuccessConnectors[srcComponentID].Contains(componentid)) {

                            if (!dependencies.Contains(jobs[srcComponentID].JobID))
                                dependencies.Add(jobs[srcComponentID].JobID);
                        }
                    }
                }

                // calculate failure dependencies
                if (wfDesign.FailureConnectors != null && wfDesign.FailureConnectors.Count > 0) {
                    foreach (Guid srcComponentID in wfDesign.FailureConnectors.Keys) {
                        
                        if (srcComponentID == trigger.ComponentID || NotActivatedComponents.Contains(srcComponentID)) continue;
                        if (wfDesign.FailureConnectors[srcComponentID].Contains(componentid)) {

                            // The Contains check spans both passes, so a source linked by both a
                            // success and a failure connector is listed once.
                            if (!dependencies.Contains(jobs[srcComponentID].JobID))
                                dependencies.Add(jobs[srcComponentID].JobID);
                        }
                    }
                }

                // this sets the job dependencies for Job with JobID = job.JobID
                jobs[componentid].Dependencies = dependencies;
                // A job with no enabled predecessor other than the trigger is a first job. If the
                // design maps trigger output into this component, its instruction is updated from
                // the trigger output and saved a second time.
                if (dependencies.Count == 0) {
                    // pass any outputs that were available to the first job.
                    if (wfDesign.DataPipeConverters.ContainsKey(trigger.ComponentID) &&
                    wfDesign.DataPipeConverters[trigger.ComponentID].ContainsKey(componentid)) {
                        List<CodeFieldMapper> mappings = wfDesign.DataPipeConverters[trigger.ComponentID][componentid];
                        InstructionBase inst = instructions[jobs[componentid]];
                        WorkflowManager.UpdateJobInstruction(ref inst, triggerOutput, mappings.ToArray());
                        WorkflowManager.SaveJobInstruction(inst);
                    }

                    jobs[componentid].IsFirstJob = true;

                }

                // Only the presence of an outgoing connector key counts, so a component whose
                // connectors lead only to disabled components is not marked last. A component with
                // no connectors at all is both first and last.
                if ((wfDesign.SuccessConnectors == null ||
                    !wfDesign.SuccessConnectors.ContainsKey(componentid)) &&
                    (wfDesign.FailureConnectors == null ||
                    !wfDesign.FailureConnectors.ContainsKey(componentid)))
                    jobs[componentid].IsLastJob = true;

            }
            // save the jobs and with their dependencies
            foreach (Job job in jobs.Values)
                WorkflowManager.AddJob(job);

            


        }

        /// <summary>
        /// Creates a run instance of the specified workflow's design and saves it
        /// in the underlying storage
        /// </summary>
        private Run CreateRunFromWorkflow(WorkflowDesign wfDesign) {
            // SubmitTime is set to now, ReceiveTime, StartTime and FinishTime stay null, and the
            // run takes the design's variables.
            Run run = new Run() {
                FinishTime = null,
                RunID = Guid.NewGuid(),
                SubmitTime = DateTime.Now,
                ReceiveTime = null,
                StartTime = null,
                Variables = wfDesign.Vars,
                WorkflowID = wfDesign.WorkflowID
            };

            WorkflowManager.AddRun(run);
            return run;
        }

        private void LogErrorMessage(string msg) {
            // Every error path in this class logs through here, so the event log registered in the
            // constructor must exist before any tick runs.
            _EventLog.WriteEntry(msg, EventLogEntryType.Error);
        }
        private void LogInfo(string msg) {
            _EventLog.WriteEntry(msg, EventLogEntryType.Information);
        }

        private void SendNotification(string msg, string subj, string source) {
            try {

                string to = System.Configuration.ConfigurationManager.AppSettings.Get("SendToEmailAddress");
                // Recipients may be separated by semicolons or commas, and empty entries are
                // dropped, so "one;two," yields two entries; a missing setting leaves to null,
                // which throws and is caught below.
                string[] recipients = to.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);

                // bool.Parse accepts only "true" or "false", in any letter case; a missing or
                // different value throws and no mail is sent.
                bool requireAuthenticate = bool.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("RequireAuthentication"));
                bool enableSSL = bool.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("EnableSSL"));
                string mailServer = System.Configuration.ConfigurationManager.AppSettings.Get("SmtpServer");
                System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage();
                // The sender address is built from the current user's domain name followed by
                // ".com".
                mail.From = new System.Net.Mail.MailAddress("WorkflowService@" + System.Environment.UserDomainName + ".com");
                mail.Subject = subj;

                foreach (string recipient in recipients)
                    mail.To.Add(new System.Net.Mail.MailAddress(recipient));

                StringBuilder sb = new StringBuilder();
                // The body is HTML: the source in bold, a horizontal rule, then the message
                // inserted as it stands.
                sb.Append("<b>" + source + "</b>");
                sb.Append("<hr/>");
                sb.Append(msg);


                mail.Body = sb.ToString();
                mail.IsBodyHtml = true;
                mail.Priority = System.Net.Mail.MailPriority.High;

                System.Net.Mail.SmtpClient Mclient = new System.Net.Mail.SmtpClient(mailServer);

                // Credentials from the settings are attached only when RequireAuthentication
                // parses as true.
                if (requireAuthenticate) {
                    string username = System.Configuration.ConfigurationManager.AppSettings.Get("EmailUserName");
                    string pwd = System.Configuration.ConfigurationManager.AppSettings.Get("EmailPassword");

                    Mclient.Credentials = new System.Net.NetworkCredential(username, pwd);
                }
                Mclient.EnableSsl = enableSSL;
                Mclient.Send(mail);

            }
            catch (Exception ex) {
                // Any failure, from reading settings to sending, is logged and not rethrown, so
                // callers never see an exception from this method.
                LogErrorMessage(ex.ToString());
                LogErrorMessage(ex.StackTrace);

                
            }

        }
    }
}
