/*
 * Calls WorkflowManager's store operations directly, with no services running: loading the design,
 * checking jobs out, cancelling the waiting jobs of a failed run and mapping one job's output into
 * the next instruction. Each test but the last rewrites the store first, so job files left by
 * earlier tests cannot be checked out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BLL.Clustering;
using BLL.ETL;
using BLL.Workflows;
using DO.Workflows;
using Xunit;

namespace WorkflowEngine.Tests
{
    public class StoreTests
    {
        [Fact]
        public void DesignLoadsWithDependenciesConnectorsAndDataPipes()
        {
            TestStore.WriteWorkflow(TestStore.Citations);

            WorkflowDesign design = WorkflowManager.GetWorkflow(TestStore.Workflow);

            // Dependencies come from the success connectors, not from the order in the file, where
            // the components stand in reverse.
            Assert.Empty(design.Components[TestStore.Trigger].Dependencies);
            Assert.Equal(new[] { TestStore.Trigger }, design.Components[TestStore.Parser].Dependencies);
            Assert.Equal(new[] { TestStore.Parser }, design.Components[TestStore.Clusterer].Dependencies);
            Assert.Equal(0.5, ((ClusteringInstruction)design.Components[TestStore.Clusterer].Instruction).Threshold);
            Assert.Empty(design.FailureConnectors);
            // One DataPipe element gives one mapper, filed under the parser's ID and then
            // clustering's.
            Assert.Equal("InputFile", Assert.Single(design.DataPipeConverters[TestStore.Parser][TestStore.Clusterer]).TargetProperty);
        }

        [Fact]
        public void JobIsCheckedOutOnceAndOnlyWhenItsDependenciesHaveFinished()
        {
            TestStore.WriteWorkflow(TestStore.Citations);
            Guid run = Guid.NewGuid();
            Job parse = TestStore.NewJob(run, TestStore.Parser);
            // Four jobs of one run: clustering waits on the parser, and the cancelled and erred
            // jobs must never be handed out.
            Job cluster = TestStore.NewJob(run, TestStore.Clusterer, parse.JobID);
            Job cancelled = TestStore.NewJob(run, TestStore.Parser);
            cancelled.Cancelled = true;
            Job erred = TestStore.NewJob(run, TestStore.Parser);
            erred.HasError = true;
            foreach (Job job in new[] { parse, cluster, cancelled, erred }) WorkflowManager.AddJob(job);
            List<string> names = ComponentsRegister.ComponentTypes.Keys.ToList();

            // Nothing for clustering alone: its only job still waits on the unfinished parser.
            Assert.Empty(WorkflowManager.CheckOutJobs(new List<string> { "ClusteringComponent" }));
            Assert.Equal(new[] { parse.JobID }, WorkflowManager.CheckOutJobs(names).Select(j => j.JobID));
            // A job once checked out is not handed out a second time.
            Assert.Empty(WorkflowManager.CheckOutJobs(names));

            // Read back from the store, so SaveJob writes the checked-out job rather than the
            // object NewJob built.
            Job received = WorkflowManager.GetJob(parse.JobID);
            received.FinishTime = DateTime.Now;
            WorkflowManager.SaveJob(received);
            Assert.Equal(new[] { cluster.JobID }, WorkflowManager.CheckOutJobs(names).Select(j => j.JobID));
        }

        [Fact]
        public void DisableJobCancelsTheJobsOfItsRunNotYetStarted()
        {
            TestStore.WriteWorkflow(TestStore.Citations);
            Guid run = Guid.NewGuid();
            Job failed = TestStore.NewJob(run, TestStore.Parser);
            failed.StartTime = DateTime.Now;
            Job running = TestStore.NewJob(run, TestStore.Parser);
            running.StartTime = DateTime.Now;
            Job waiting = TestStore.NewJob(run, TestStore.Clusterer, failed.JobID);
            Job otherRun = TestStore.NewJob(Guid.NewGuid(), TestStore.Clusterer);
            foreach (Job job in new[] { failed, running, waiting, otherRun }) WorkflowManager.AddJob(job);

            // Only the run's job that has not started comes back: the running job has a StartTime,
            // the other run is left alone, and the failed job itself is not listed.
            Assert.Equal(new[] { waiting.JobID }, WorkflowManager.DisableJob(failed.JobID));
            Assert.True(WorkflowManager.GetJob(waiting.JobID).Cancelled);
            Assert.False(WorkflowManager.GetJob(running.JobID).Cancelled);
            Assert.False(WorkflowManager.GetJob(otherRun.JobID).Cancelled);
        }

        [Fact]
        public void MappingConvertsToTheInstructionsTypeAndANullOutputChangesNothing()
        {
            InstructionBase instruction = new ClusteringInstruction { InputFile = "before.tsv", Threshold = 0.5 };
            CodeFieldMapper[] mappers = {
                new CodeFieldMapper { SourceProperty = "OutputFile", TargetProperty = "InputFile" },
                new CodeFieldMapper { SourceProperty = "CitationCount", TargetProperty = "Threshold" },
            };

            // The ref parameter lets the call replace the instruction, so each cast reads the
            // variable after the call; a null output leaves it as it was.
            WorkflowManager.UpdateJobInstruction(ref instruction, null, mappers);
            Assert.Equal("before.tsv", ((ClusteringInstruction)instruction).InputFile);

            WorkflowManager.UpdateJobInstruction(ref instruction, new CitationParserOutput { OutputFile = "parsed.tsv", CitationCount = 3 }, mappers);
            Assert.Equal("parsed.tsv", ((ClusteringInstruction)instruction).InputFile);
            // The int CitationCount of 3 lands in the double Threshold as 3.0, converted to the
            // target property's type.
            Assert.Equal(3.0, ((ClusteringInstruction)instruction).Threshold);
        }
    }
}
