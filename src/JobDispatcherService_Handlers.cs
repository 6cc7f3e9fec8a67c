/*
 * Drives the job queue from timer ticks and worker callbacks. RetrieveJobs checks jobs out of
 * WorkflowManager into _Jobs, and DispatchJobs picks one unstarted job, builds its instruction and
 * starts its worker. The started, finished, erred and cancelled callbacks then persist times and
 * flags through WorkflowManager, drop the job from memory and adjust _OngoingWorkerCount. The two
 * ticks and those four callbacks hold the named mutex while touching _Jobs, the maps and the
 * counter, and catch and log exceptions from their main work.
 */
using System;
using System.Collections.Generic;

using DO.Workflows;
using BLL.Workflows;

namespace BLL.Workers
{
    public partial class JobDispatcherService
    {

        /// <summary>
        /// Runs on a thread-pool thread each time the retrieval interval elapses. The timer is
        /// stopped for the duration and recreated at the end, unless Stop came meanwhile, so a slow
        /// checkout never overlaps itself.
        /// </summary>
        private void RetrieveJobs(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Outer hold spans the timer restart below. The inner WaitOne on the same thread
            // re-enters, so the finally and the last line each release one of the two holds.
            _SyncObj.WaitOne();

            StopRetrieval();
            try
            {
                _SyncObj.WaitOne();

                List<String> tmpNames = new List<string>();
                // CheckOutJobs receives every key of ComponentsRegister.ComponentTypes.
                foreach (string tmpName in ComponentsRegister.ComponentTypes.Keys)
                    tmpNames.Add(tmpName);

                List<Job> tmpJobs = WorkflowManager.CheckOutJobs(tmpNames);

                // A null or empty result adds nothing and logs nothing.
                if (tmpJobs != null && tmpJobs.Count > 0)
                {
                    // Add throws on a job ID already queued; the catch logs it, jobs after it in
                    // this batch are not queued, and those before it stay.
                    foreach (Job tmpJob in tmpJobs)
                        _Jobs.Add(tmpJob.JobID, tmpJob);
                    LogInfo("Retrieved " + tmpJobs.Count + " jobs.");
                }
            }
            catch (Exception tmpEx)
            {
                LogErrorMessage(tmpEx.ToString());
                LogErrorMessage(tmpEx.StackTrace);
            }
            finally 
            {
                _SyncObj.ReleaseMutex();
            }
            // Recreated while the outer hold is still taken, so a Stop waiting on the mutex runs
            // afterwards and stops this new timer.
            if (_IsActive) StartRetrieval();

            _SyncObj.ReleaseMutex();
        }

        /// <summary>
        /// Timer handler that starts at most one pending job per tick. The timer is stopped while
        /// it runs and recreated afterward, unless Stop came meanwhile.
        /// </summary>
        private void DispatchJobs(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Same double hold as RetrieveJobs: the inner one is released in the finally, the
            // outer one by the last line.
            _SyncObj.WaitOne();

            StopDispatcher();
            try 
            {
                _SyncObj.WaitOne();
                // Example with JOB_POOL 4: counts 0 to 3 allow one more start this tick, while at
                // 4 nothing starts until a finish, fatal error or cancel lowers the count.
                if (_OngoingWorkerCount < JOB_POOL && _Jobs.Count > 0)
                {
                    // Keys are copied first because the loop removes and re-adds entries, which
                    // would break enumeration of the dictionary itself.
                    Guid[] tmpGuids = new Guid[_Jobs.Count];
                    _Jobs.Keys.CopyTo(tmpGuids, 0);
                    foreach (Guid tmpGuid in tmpGuids)
                    {
                        Job tmpJob=_Jobs[tmpGuid];
                        // StartTime is set by the started callback, so running jobs are skipped
                        // and the first unstarted one in the snapshot is taken.
                        if (!tmpJob.StartTime.HasValue)
                        { 
                            LogInfo("Trying to dispatch next queued jobs...");
                            // Taken off the queue first, so a job that fails to start does not
                            // stand before the others on every tick; a started one is put back.
                            _Jobs.Remove(tmpJob.JobID);
                            IWorker tmpWorker = CreateWorkerAndSetInstruction(tmpJob);
                            if (tmpWorker != null)
                            {
                                // Put back so the started, finished and erred callbacks find the
                                // job in memory.
                                _Jobs[tmpJob.JobID] = tmpJob;
                                if (_JobWorkMaps.ContainsKey(tmpJob.JobID)) _JobWorkMaps[tmpJob.JobID] = tmpWorker;
                                else _JobWorkMaps.Add(tmpJob.JobID, tmpWorker);
                                // The count rises after DoWorkAsync returns. The callbacks that
                                // lower it need this mutex, so when they run on another thread
                                // they wait until this tick releases it.
                                tmpWorker.DoWorkAsync();
                                _OngoingWorkerCount++;
                            }
                            // At most one job is dispatched per tick, whether or not its worker
                            // was obtained.
                            break;
                        }
                    }
                    // The 20-second pause runs with the mutex held whenever the condition above
                    // was true, even if no unstarted job was found. Example: with a 5000 ms
                    // interval, ticks that enter this branch start at least 25 s apart.
                    System.Threading.Thread.Sleep(20000);
                }
                
            }
            catch (Exception tmpEx)
            {
                LogErrorMessage(tmpEx.ToString());
                LogErrorMessage(tmpEx.StackTrace);
            }
            finally 
            {
                _SyncObj.ReleaseMutex();
            }
            if (_IsActive) StartDispatcher();

            _SyncObj.ReleaseMutex();
        }
       
        /// <summary>
        /// Resolves the job's component and reuses the worker registered for its runtime type name.
        /// It then hands that worker the job ID, serialized instruction, workflow name and
        /// component name. With no worker registered for that name, the lookup throws
        /// KeyNotFoundException, which DispatchJobs logs.
        /// </summary>
        private IWorker CreateWorkerAndSetInstruction(Job job)
        {
            WorkflowComponentBase tmpComponent = WorkflowManager.GetComponent(job.ComponentID);
            IWorker tmpWorker = _Workers[tmpComponent.GetType().Name];

            InstructionBase tmpInstruction = ComputeInstructionForJob(job);

            Run tmpRun = WorkflowManager.GetRunByJob(job.JobID);
            // Run variables are bound only when the run has any.
            if (tmpRun.Variables != null && tmpRun.Variables.Count > 0)
            {
                tmpInstruction.BindToGlobalVariableValues(tmpRun.Variables);
            }

            WorkflowDesign tmpDesign = WorkflowManager.GetWorkflow(tmpRun.WorkflowID);
            // The callbacks below treat their ticketID as a job ID, matching the job ID passed
            // here.
            tmpWorker.SetInstruction(job.JobID, tmpInstruction.Serialize().ToString(), tmpDesign.WorkflowName, tmpComponent.ComponentName);
            return tmpWorker;
        }

        private void workerInstance_WorkerStatusChangedEvent(Guid ticketID, Type workerType, InstructionBase instructionBase, string workflowName, string componentName, string message, int percent)
        {
            // Only logs; it takes no mutex and leaves the queue untouched.
            LogInfo(String.Format("{0} | {1}({2}) status: {3}", workflowName, componentName, workerType.Name, message));
        }

        private void workerInstance_WorkerStartedEvent(Guid ticketID, IWorker workerReference, Type workerType, InstructionBase instructionBase)
        {
            try
            {
                // Both the mutex and the lock on _Jobs are taken; the lock excludes only other
                // code that also locks _Jobs.
                _SyncObj.WaitOne();
                lock (_Jobs)
                {
                    Job tmpJob=null;
                    // The job comes from memory when queued, otherwise from WorkflowManager; its
                    // new StartTime is what makes DispatchJobs skip it.
                    if (_Jobs.ContainsKey(ticketID))
                    {
                        tmpJob = _Jobs[ticketID];
                        tmpJob.StartTime = DateTime.Now;
                    }
                    else
                    {
                        tmpJob=WorkflowManager.GetJob(ticketID);
                        tmpJob.StartTime = DateTime.Now;
                    }
                    WorkflowManager.SaveJob(tmpJob);

                    LogInfo(String.Format("Worker {0} started",workerType.Name));                                        

                    // The first job of a run also stamps the run's start with the same time.
                    if (tmpJob.IsFirstJob)
                    { 
                        Run tmpRun = WorkflowManager.GetRunByJob(tmpJob.JobID);
                        tmpRun.StartTime = tmpJob.StartTime;
                        WorkflowManager.SaveRun(tmpRun);
                    }
                }
            }
            catch (Exception tmpEx)
            {
                LogErrorMessage(tmpEx.ToString());
                LogErrorMessage(tmpEx.StackTrace);
            }
            finally 
            {
                _SyncObj.ReleaseMutex();
            }
        }

        private void workerInstance_WorkerFinishedEvent(Guid ticketID, Type workerType, InstructionBase instructionBase, ResultBase resultBase)
        {
            try
            {
                _SyncObj.WaitOne();
                lock (_Jobs)
                {
                    string tmpResult = string.Empty;
                    // Output is saved only when the worker returned one.
                    if (resultBase != null)
                    {
                        WorkflowManager.SaveJobOutput(resultBase);
                    }
                    LogInfo(String.Format("Worker {0} finished with result {1}", workerType.Name, tmpResult));

                    Job tmpJob=null;
                    // Falls back to WorkflowManager when the job is not queued, for example after
                    // Stop cleared _Jobs while the worker kept running.
                    if (_Jobs.ContainsKey(ticketID))
                    {
                        tmpJob = _Jobs[ticketID];
                    }
                    else
                    {
                        tmpJob = WorkflowManager.GetJob(ticketID);
                    }
                    tmpJob.FinishTime = DateTime.Now;
                    WorkflowManager.SaveJob(tmpJob);
                    // Drops the job from _Jobs, _JobWorkMaps and _ComponentJobMaps.
                    RemoveJobFromMemory(tmpJob.JobID);

                    // The last job of a run also stamps the run's finish time.
                    if (tmpJob.IsLastJob)
                    { 
                        Run tmpRun = WorkflowManager.GetRunByJob(tmpJob.JobID); 
                        tmpRun.FinishTime = DateTime.Now;
                        WorkflowManager.SaveRun(tmpRun);
                    }
                    // Clamped at zero, so a finish reported after Start or Stop reset the count
                    // leaves it at 0 rather than -1.
                    _OngoingWorkerCount--;
                    _OngoingWorkerCount = Math.Max(0, _OngoingWorkerCount);                
                }
            }
            catch (Exception tmpEx)
            {
                LogErrorMessage(tmpEx.ToString());
                LogErrorMessage(tmpEx.StackTrace);
            }
            finally
            {
                _SyncObj.ReleaseMutex();
            }
        }

        private void workerInstance_WorkerErredEvent(Guid ticketID, Type workerType, InstructionBase instructionBase, string error, bool isFatal)
        {
            try
            {
                _SyncObj.WaitOne();
                lock (_Jobs)
                {
                    Job tmpJob=null;
                    if (_Jobs.ContainsKey(ticketID))
                    {
                        tmpJob = _Jobs[ticketID];
                    }
                    else
                    {
                        tmpJob = WorkflowManager.GetJob(ticketID);
                    }
                    tmpJob.HasError = true;
                    // FinishTime is cleared, so an erred job is recorded with no finish time.
                    tmpJob.FinishTime = null;
                    WorkflowManager.SaveJob(tmpJob);
                    RemoveJobFromMemory(tmpJob.JobID);
                    LogErrorMessage(String.Format("Worker {0} has exception: {1}", workerType.Name, error));

                    // Only a fatal error frees a pool slot and disables the rest of the run. A
                    // non-fatal one saves the flag and drops the job from memory but leaves the
                    // count unchanged.
                    if (isFatal)
                    {
                        _OngoingWorkerCount--;
                        _OngoingWorkerCount = Math.Max(0, _OngoingWorkerCount);

                        // Each job ID that DisableJob returns is purged from all three maps, as
                        // RemoveJobFromMemory does for a single ID.
                        List<Guid> tmpRemainingJobs = WorkflowManager.DisableJob(tmpJob.JobID);
                        foreach (Guid tmpRemainingJob in tmpRemainingJobs)
                        {
                            _Jobs.Remove(tmpRemainingJob);
                            _JobWorkMaps.Remove(tmpRemainingJob);
                            foreach (Guid tmpGuid in new List<Guid>(_ComponentJobMaps.Keys))
                            {
                                if (_ComponentJobMaps[tmpGuid] == tmpRemainingJob)
                                {
                                    _ComponentJobMaps.Remove(tmpGuid);
                                }
                            }
                        }

                        WorkflowDesign tmpDesign = WorkflowManager.GetWorkflowByRun(tmpJob.RunID);
                        // The component name for the mail comes from the run's design.
                        WorkflowComponentBase tmpComponent = tmpDesign.Components[tmpJob.ComponentID];
                        
                        if (!string.IsNullOrEmpty(tmpDesign.FailureNotifyEmailAddress))
                        {
                            // Recipient list may use commas or semicolons; empty entries are dropped.
                            string[] tmpToAddresses = tmpDesign.FailureNotifyEmailAddress.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                            string tmpSubj = string.Format("Error in workflow [{0}]", tmpDesign.WorkflowName);
                            string tmpBody = string.Format("<b>{0}</b><br/><hr>{1}", tmpComponent.ComponentName,error);
                            // SMTP settings come from the constructor; this overload sends
                            // asynchronously.
                            SendNotification(_SMTPServerName, _EnableSSL, _RequireAuthentication, _UserName, _Password, _FromEmailAddress, tmpToAddresses, null, tmpSubj, tmpBody);
                        }
                    }                    
                }
            }
            catch (Exception tmpEx)
            {
                LogErrorMessage(tmpEx.ToString());
                LogErrorMessage(tmpEx.StackTrace);
            }
            finally
            {
                _SyncObj.ReleaseMutex();
            }
        }

        private void workerInstance_WorkerCancelledEvent(Guid ticketID, Type workerType, InstructionBase instructionBase)
        {
            try
            {
                _SyncObj.WaitOne();
                lock (_Jobs)
                {
                    LogInfo(String.Format("Worker {0} is cancelled by user.", workerType.Name));
                    // Only a job still in memory is flagged, saved and disabled; one already gone
                    // is just logged.
                    if (_Jobs.ContainsKey(ticketID))
                    {
                        Job tmpJob = _Jobs[ticketID];

                        tmpJob.Cancelled = true;
                        tmpJob.FinishTime = null;
                        WorkflowManager.SaveJob(tmpJob);
                        RemoveJobFromMemory(tmpJob.JobID);

                        List<Guid> tmpRemainingJobs = WorkflowManager.DisableJob(tmpJob.JobID);
                        foreach (Guid tmpRemainingJob in tmpRemainingJobs)
                        {
                            _Jobs.Remove(tmpRemainingJob);
                            _JobWorkMaps.Remove(tmpRemainingJob);
                            foreach (Guid tmpGuid in new List<Guid>(_ComponentJobMaps.Keys))
                            {
                                if (_ComponentJobMaps[tmpGuid] == tmpRemainingJob)
                                {
                                    _ComponentJobMaps.Remove(tmpGuid);
                                }
                            }
                        }
                    }
                    // Decremented even when the job was not in memory, then clamped at zero.
                    _OngoingWorkerCount--;
                    _OngoingWorkerCount = Math.Max(0, _OngoingWorkerCount);
                }
            }
            catch (Exception tmpEx)
            {
                LogErrorMessage(tmpEx.ToString());
                LogErrorMessage(tmpEx.StackTrace);
            }
            finally
            {
                _SyncObj.ReleaseMutex();
            }
        }

        private void RemoveJobFromMemory(Guid ticketID)
        {
            _Jobs.Remove(ticketID);
            _JobWorkMaps.Remove(ticketID);
            // Keys are copied before removing, since removing while enumerating the dictionary
            // throws; components mapped to other jobs are kept.
            foreach (Guid tmpGuid in new List<Guid>(_ComponentJobMaps.Keys))
            {
                if (_ComponentJobMaps[tmpGuid] == ticketID)
                {
                    _ComponentJobMaps.Remove(tmpGuid);
                }
            }
        }
    }
}
