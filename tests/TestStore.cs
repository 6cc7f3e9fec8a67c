/*
 * WriteWorkflow empties the store under the program's folder and writes one design, trigger to
 * parser to clustering, whose IDs stay fixed for the process. Jobs and TriggerInstruction read
 * state back through WorkflowManager, and WaitFor polls until a condition holds or fails the test.
 * SmtpServer runs a local SMTP process whose messages the mail tests read from its mailbox folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;

using BLL.Workflows;
using DO.Workflows;
using Xunit;

// The tests share the store of their settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkflowEngine.Tests
{
    internal static class TestStore
    {
        /// <summary>
        /// The tests find the design under Folder/workflows and one file per job, named by its ID,
        /// under Folder/jobs.
        /// </summary>
        public static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "store");
        public static readonly string DesignFile = Path.Combine(Folder, "workflows", "citations.xml");
        /// <summary>
        /// Made once per process and reused by every WriteWorkflow, so tests can name components
        /// without reading the design.
        /// </summary>
        public static readonly Guid Workflow = Guid.NewGuid(), Trigger = Guid.NewGuid(), Parser = Guid.NewGuid(), Clusterer = Guid.NewGuid();

        /// <summary>
        /// The third line is no citation: the parser is expected to reject and report it without
        /// stopping.
        /// </summary>
        public static readonly string[] Citations = {
            "Smith, J. (2019). Deep learning for citation parsing. Journal of Digital Libraries.",
            "Lee, K. and Smith, J. (2020). Deep learning for citation parsing at scale. Journal of Digital Libraries.",
            "see the appendix",
        };

        /// <summary>
        /// Empties the store and writes a workflow: a manual start due now, then the citation parser
        /// reading the citations (a missing file where null), then clustering fed the parser's
        /// OutputFile. Components stand in reverse order. The parser writes into the returned folder,
        /// named through the variable Dir where outputThroughVariable is set.
        /// </summary>
        public static string WriteWorkflow(string[] citations, bool outputThroughVariable = false)
        {
            // Deleting the whole store drops earlier tests' jobs, so counts such as Jobs().Count
            // start at zero.
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Directory.CreateDirectory(Path.GetDirectoryName(DesignFile));
            // A new temp folder per call keeps an earlier test's output from satisfying a later
            // assertion.
            string work = NewFolder();
            string input = Path.Combine(work, "citations.txt");
            if (citations != null) File.WriteAllLines(input, citations);

            // Both forms of the parser's OutputFile name the same file once $(Dir) is bound, since
            // Dir holds the work folder.
            new XElement("Workflow", new XAttribute("ID", Workflow), new XAttribute("Name", "Citations"),
                new XAttribute("FailureNotifyEmailAddress", "ops@localhost"),
                new XElement("Variable", new XAttribute("Name", "Dir"), new XAttribute("Value", work)),
                Component("ClusteringComponent", Clusterer, new XElement("ClusteringInstruction",
                    new XElement("OutputFile", Path.Combine(work, "clusters.tsv")), new XElement("Threshold", 0.5))),
                Component("CitationParserComponent", Parser, new XElement("CitationParserInstruction",
                    new XElement("InputFile", input), new XElement("OutputFile", (outputThroughVariable ? "$(Dir)" : work) + "/parsed.tsv"))),
                Component("ManualStartTrigger", Trigger, new XElement("ManualStartTriggerInstruction",
                    new XElement("NextRunTime", DateTime.Now.AddMinutes(-1)), new XElement("Span", "00:00:00"))),
                new XElement("SuccessConnector", new XAttribute("From", Trigger), new XAttribute("To", Parser)),
                new XElement("SuccessConnector", new XAttribute("From", Parser), new XAttribute("To", Clusterer)),
                new XElement("DataPipe", new XAttribute("From", Parser), new XAttribute("To", Clusterer),
                    new XAttribute("SourceProperty", "OutputFile"), new XAttribute("TargetProperty", "InputFile"))
            ).Save(DesignFile);
            return work;
        }

        /// <summary>The clusters that the workflow writes from the citations.</summary>
        public static readonly string[] Clusters = {
            "1\tSmith, J.\t2019\tDeep learning for citation parsing\tJournal of Digital Libraries",
            "1\tLee, K. and Smith, J.\t2020\tDeep learning for citation parsing at scale\tJournal of Digital Libraries",
        };

        private static XElement Component(string type, Guid id, XElement instruction)
        {
            // Every component starts enabled and named after its type; the service tests switch
            // Enabled in the saved file.
            return new XElement("Component", new XAttribute("Type", type), new XAttribute("ID", id),
                new XAttribute("Name", type), new XAttribute("Enabled", true), instruction);
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "workflow-test-" + Guid.NewGuid())).FullName;
        }

        /// <summary>The trigger's instruction as the store holds it now.</summary>
        public static WorkflowTriggerInstructionBase TriggerInstruction()
        {
            // Read from the store on each call, so a poll sees the times the service writes back;
            // the cast fails if the instruction is no trigger instruction.
            return (WorkflowTriggerInstructionBase)WorkflowManager.GetWorkflow(Workflow).Components[Trigger].Instruction;
        }

        public static List<Job> Jobs()
        {
            string folder = Path.Combine(Folder, "jobs");
            // Until the first job is saved the folder may not exist, which counts as no jobs.
            if (!Directory.Exists(folder)) return new List<Job>();
            // Each file name must be a job's Guid, or Guid.Parse throws.
            return Directory.GetFiles(folder).Select(f => WorkflowManager.GetJob(Guid.Parse(Path.GetFileNameWithoutExtension(f)))).ToList();
        }

        public static Job NewJob(Guid runID, Guid componentID, params Guid[] dependencies)
        {
            // No times or flags are set, so the job counts as waiting.
            return new Job { JobID = Guid.NewGuid(), RunID = runID, ComponentID = componentID, Dependencies = dependencies.ToList() };
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            // The condition is tried before the deadline, so one already true passes; otherwise it
            // is retried every 200 ms, about 100 times for 20 seconds, until Assert.True fails
            // with "timed out".
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>An SMTP server on this machine, Debian's aiosmtpd, on the tests' port; each message lands as a file.</summary>
    internal sealed class SmtpServer : IDisposable
    {
        private readonly string _Mailbox = Path.Combine(TestStore.NewFolder(), "mail");
        private readonly Process _Server;

        public SmtpServer()
        {
            _Server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "-m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox " + _Mailbox) { UseShellExecute = false });
            // Blocks until a TCP connection succeeds, up to 20 seconds; a SocketException means
            // the server is not listening yet.
            TestStore.WaitFor(() =>
            {
                try { new TcpClient("127.0.0.1", 2525).Close(); return true; }
                catch (SocketException) { return false; }
            }, 20);
        }

        /// <summary>The first message to arrive, as text.</summary>
        public string WaitForMail()
        {
            // A Maildir keeps newly delivered messages in its new subfolder.
            string arrived = Path.Combine(_Mailbox, "new");
            TestStore.WaitFor(() => Directory.Exists(arrived) && Directory.GetFiles(arrived).Length > 0, 60);
            return File.ReadAllText(Directory.GetFiles(arrived)[0]);
        }

        public void Dispose()
        {
            // Waiting for the exit after Kill frees the port before the next test starts a server.
            _Server.Kill();
            _Server.WaitForExit();
        }
    }
}
