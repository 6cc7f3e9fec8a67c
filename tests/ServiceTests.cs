/*
 * Runs the workflow service and the job dispatcher against the store that TestStore.WriteWorkflow
 * rebuilds, and judges them by what they leave there: job files, runs and the trigger's times read
 * back through WorkflowManager. Each test writes the design, starts the services, polls with
 * TestStore.WaitFor and stops them in a finally block, so a timed-out wait or a failed assertion
 * still stops them before the next test wipes the store. The last test runs the design through
 * WorkflowManualTester with no services at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

using BLL.Workers;
using BLL.Workflows;
using DO.Workflows;
using Xunit;

namespace WorkflowEngine.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The trigger is due a minute ago with a zero Span, so it is expected to fire once, give
        /// one job to each component after it and leave NextRunTime equal to LastRunTime.
        /// </summary>
        [Fact]
        public void WorkflowServiceRecordsARunWithItsJobsWhenTheTriggerIsDueAndResetsTheTrigger()
        {
            TestStore.WriteWorkflow(TestStore.Citations);
            WorkflowService service = new WorkflowService();
            service.Start();
            try
            {
                TestStore.WaitFor(() => TestStore.Jobs().Count > 0, 20);
                // A few more ticks, in which a trigger with a zero Span must not fire again.
                Thread.Sleep(3000);
            }
            finally
            {
                service.Stop();
            }

            List<Job> jobs = TestStore.Jobs();
            Assert.Equal(2, jobs.Count);
            Job parse = jobs.Single(j => j.ComponentID == TestStore.Parser);
            Job cluster = jobs.Single(j => j.ComponentID == TestStore.Clusterer);
            Assert.True(parse.IsFirstJob && !parse.IsLastJob);
            Assert.True(cluster.IsLastJob && !cluster.IsFirstJob);
            Assert.Empty(parse.Dependencies);
            // Dependencies follow the success connector from the parser to clustering; the
            // parser's only predecessor is the trigger, which gets no job, so it has none.
            Assert.Equal(new[] { parse.JobID }, cluster.Dependencies);
            Assert.Equal(TestStore.Workflow, WorkflowManager.GetRunByJob(cluster.JobID).WorkflowID);
            Assert.Equal(parse.RunID, cluster.RunID);

            WorkflowTriggerInstructionBase trigger = TestStore.TriggerInstruction();
            Assert.True(trigger.LastRunTime > DateTime.Now.AddMinutes(-1));
            Assert.Equal(trigger.LastRunTime, trigger.NextRunTime);
        }

        /// <summary>
        /// The design is kept in memory before the file is overwritten with unfinished XML, so the
        /// first ticks must survive a failed load and then pick up the design written back below.
        /// </summary>
        [Fact]
        public void WorkflowServiceOutlastsAnUnreadableDesignPassesOverDisabledComponentsAndFollowsEdits()
        {
            TestStore.WriteWorkflow(TestStore.Citations);
            XElement design = XElement.Load(TestStore.DesignFile);
            File.WriteAllText(TestStore.DesignFile, "<Workflow");
            WorkflowService service = new WorkflowService();
            service.Start();
            try
            {
                // Retrievals fail on the half-written file until the whole design stands there, its
                // parser disabled but still connected to clustering.
                Thread.Sleep(1500);
                Component(design, TestStore.Parser).SetAttributeValue("Enabled", false);
                design.Save(TestStore.DesignFile);
                TestStore.WaitFor(() => TestStore.TriggerInstruction().LastRunTime > DateTime.MinValue, 20);
                // With the disabled parser passed over, clustering is the run's only job and so
                // its first, with no dependency left.
                Job cluster = Assert.Single(TestStore.Jobs());
                Assert.True(cluster.IsFirstJob);
                Assert.Empty(cluster.Dependencies);

                // The parser enabled again and the workflow due in two seconds: the run follows the edit.
                design = XElement.Load(TestStore.DesignFile);
                // The design is read again before this edit, so that the save keeps the trigger's
                // run times the service has written since, rather than the copy taken before the
                // first run.
                Component(design, TestStore.Parser).SetAttributeValue("Enabled", true);
                // Elements().Single() is the trigger's instruction element; after the first run it
                // does not fire on its own again, so NextRunTime is moved two seconds ahead.
                Component(design, TestStore.Trigger).Elements().Single().SetElementValue("NextRunTime", DateTime.Now.AddSeconds(2));
                design.Save(TestStore.DesignFile);
                // Three jobs in all: the lone clustering job of the first run, then the parser's
                // and clustering's of the second.
                TestStore.WaitFor(() => TestStore.Jobs().Count == 3, 20);
            }
            finally
            {
                service.Stop();
            }
        }

        private static XElement Component(XElement design, Guid id)
        {
            return design.Elements("Component").Single(c => (Guid)c.Attribute("ID") == id);
        }

        [Fact]
        public void DispatcherRunsTheJobsInOrderAndPipesTheParsersOutputIntoClustering()
        {
            // The parser's output path goes through $(Dir), so this run also binds the variable
            // into the instruction.
            string work = TestStore.WriteWorkflow(TestStore.Citations, outputThroughVariable: true);
            // First in the queue, a job that cannot start: its run is not in the store.
            Job orphan = TestStore.NewJob(Guid.NewGuid(), TestStore.Parser);
            // The dispatcher runs alone until it has received the orphan, so the orphan's failure
            // comes first and must not hold up the real run.
            WorkflowManager.AddJob(orphan);
            WorkflowService service = new WorkflowService();
            JobDispatcherService dispatcher = new JobDispatcherService();
            dispatcher.Start();
            TestStore.WaitFor(() => WorkflowManager.GetJob(orphan.JobID).ReceiveTime.HasValue, 20);
            service.Start();
            try
            {
                TestStore.WaitFor(() => TestStore.Jobs().Any(j => j.IsLastJob && j.FinishTime.HasValue), 120);
            }
            finally
            {
                service.Stop();
                dispatcher.Stop();
            }

            List<Job> jobs = TestStore.Jobs().Where(j => j.JobID != orphan.JobID).ToList();
            Job parse = jobs.Single(j => j.ComponentID == TestStore.Parser);
            Job cluster = jobs.Single(j => j.ComponentID == TestStore.Clusterer);
            // Lifted comparisons on nullable times give false when either side is null, so this
            // also requires all four times to be set.
            Assert.True(parse.StartTime <= parse.FinishTime && parse.FinishTime <= cluster.StartTime && cluster.StartTime <= cluster.FinishTime);
            // The line that is no citation marks the parser's job erred, but does not stop the run.
            Assert.True(parse.HasError);
            Run run = WorkflowManager.GetRunByJob(cluster.JobID);
            Assert.Equal(parse.StartTime, run.StartTime);
            Assert.True(run.FinishTime >= cluster.FinishTime);
            // Only the two citations are clustered; the line that is no citation was rejected by
            // the parser.
            Assert.Equal(TestStore.Clusters, File.ReadAllLines(Path.Combine(work, "clusters.tsv")));
        }

        [Fact]
        public void DispatcherReleasesTheQueueLockWhenStopFailsAndStopsTheTicksThatWaitedForIt()
        {
            TestStore.WriteWorkflow(TestStore.Citations);
            JobDispatcherService dispatcher = new JobDispatcherService();
            using (Mutex queue = new Mutex(false, "JobQueue"))
            {
                // Stop on a dispatcher never started throws, yet must not keep the queue lock;
                // another thread checks it, because a Mutex can be taken again by a thread that
                // already owns it, so a check here would pass even if this thread still held the
                // lock.
                Assert.Throws<NullReferenceException>(() => dispatcher.Stop());
                bool free = false;
                Thread other = new Thread(() => { free = queue.WaitOne(1000); if (free) queue.ReleaseMutex(); });
                other.Start();
                other.Join();
                Assert.True(free);

                dispatcher.Start();
                // The ticks that come meanwhile wait for the lock; Stop takes it, as this thread holds it.
                queue.WaitOne();
                Thread.Sleep(1500);
                dispatcher.Stop();
                // Releasing lets the ticks blocked meanwhile go ahead; the pause gives them time
                // to run before a job is queued, so a tick that still checked out jobs after Stop
                // would receive it.
                queue.ReleaseMutex();
                Thread.Sleep(1000);
                Job job = TestStore.NewJob(Guid.NewGuid(), TestStore.Parser);
                WorkflowManager.AddJob(job);
                Thread.Sleep(2000);
                Assert.False(WorkflowManager.GetJob(job.JobID).ReceiveTime.HasValue);

                // A dispatcher stopped this way starts again and picks up the waiting job.
                dispatcher.Start();
                TestStore.WaitFor(() => WorkflowManager.GetJob(job.JobID).ReceiveTime.HasValue, 10);
                dispatcher.Stop();
            }
        }

        /// <summary>
        /// With no citations file the parser fails fatally; the service is expected to mail the
        /// design's notify address with the workflow's name in the subject, leave the parser's job
        /// erred and cancel clustering.
        /// </summary>
        [Fact]
        public void FatalErrorMarksTheJobErredCancelsTheRestOfTheRunAndMailsTheNotifyAddress()
        {
            TestStore.WriteWorkflow(null);
            using (SmtpServer server = new SmtpServer())
            {
                WorkflowService service = new WorkflowService();
                JobDispatcherService dispatcher = new JobDispatcherService();
                service.Start();
                dispatcher.Start();
                string mail;
                try
                {
                    mail = server.WaitForMail();
                }
                finally
                {
                    service.Stop();
                    dispatcher.Stop();
                }

                Assert.Contains("X-RcptTo: ops@localhost", mail);
                Assert.Contains("Subject: Error in workflow [Citations]", mail);
                List<Job> jobs = TestStore.Jobs();
                Job parse = jobs.Single(j => j.ComponentID == TestStore.Parser);
                Assert.True(parse.HasError);
                // Unlike the non-fatal line in the dispatcher test, a fatal error leaves
                // FinishTime unset.
                Assert.Null(parse.FinishTime);
                Assert.True(jobs.Single(j => j.ComponentID == TestStore.Clusterer).Cancelled);
            }
        }

        [Fact]
        public void ManualRunRunsTheComponentsInDependencyOrderWithTheMappedValues()
        {
            string work = TestStore.WriteWorkflow(TestStore.Citations);

            // The assertion follows at once, so the run is expected to be complete when
            // RunWorkflow returns.
            WorkflowManualTester.RunWorkflow(TestStore.Workflow);

            Assert.Equal(TestStore.Clusters, File.ReadAllLines(Path.Combine(work, "clusters.tsv")));
        }
    }
}
