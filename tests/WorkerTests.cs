/*
 * Drives each worker alone, with no store or services: SetInstruction takes a ticket, the
 * instruction serialized to XML and two name strings, DoWork runs on the test thread, and the test
 * then reads Output, the files written or the errors raised through WorkerErredEvent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using BLL.Clustering;
using BLL.ETL;
using BLL.Workflows;
using DO.Workflows;
using Xunit;

namespace WorkflowEngine.Tests
{
    public class WorkerTests
    {
        [Fact]
        public void ManualStartFiresWhenDueAndNotBefore()
        {
            ManualStartTrigger trigger = new ManualStartTrigger { Enabled = true };
            WorkflowTriggerInstructionBase instruction = (WorkflowTriggerInstructionBase)trigger.Instruction;
            instruction.NextRunTime = DateTime.Now.AddMinutes(1);

            // CanRun depends on Enabled, not on the time: it is true though the trigger is due
            // only in a minute, while ProcessTrigger returns null until then.
            Assert.True(trigger.CanRun());
            Assert.Null(trigger.ProcessTrigger(ref instruction));

            instruction.NextRunTime = DateTime.Now.AddSeconds(-1);
            ResultBase output = Assert.Single(trigger.ProcessTrigger(ref instruction));
            // Once due, one output whose StartTime is later than NextRunTime as ProcessTrigger
            // left the instruction.
            Assert.True(((ManualStartTriggerOutput)output).StartTime > instruction.NextRunTime);

            trigger.Enabled = false;
            Assert.False(trigger.CanRun());
        }

        [Fact]
        public void ParserWritesRecordsAndReportsALineThatIsNoCitationWithoutStopping()
        {
            string folder = TestStore.NewFolder();
            File.WriteAllLines(Path.Combine(folder, "citations.txt"), TestStore.Citations);
            List<string> errors = new List<string>();
            CitationParserWorker worker = new CitationParserWorker();
            worker.WorkerErredEvent += (ticket, type, instruction, error, isFatal) => errors.Add(isFatal + " " + error);

            worker.SetInstruction(Guid.NewGuid(), new CitationParserInstruction {
                InputFile = Path.Combine(folder, "citations.txt"), OutputFile = Path.Combine(folder, "parsed.tsv") }.Serialize().ToString(), "Test", "Parse");
            worker.DoWork();

            CitationParserOutput output = (CitationParserOutput)worker.Output;
            // Two lines are citations and one is rejected; the rejection is reported once, not
            // fatal, with its line number counted from 1.
            Assert.Equal(2, output.CitationCount);
            Assert.Equal(1, output.RejectedCount);
            Assert.StartsWith("False Line 3 ", Assert.Single(errors));
            // Each record holds authors, year, title and journal separated by tabs.
            Assert.Equal("Smith, J.\t2019\tDeep learning for citation parsing\tJournal of Digital Libraries", File.ReadAllLines(output.OutputFile)[0]);
        }

        [Fact]
        public void ClusteringJoinsLinesAtTheThresholdThroughOthersAndKeepsApartThoseBelow()
        {
            string folder = TestStore.NewFolder();
            string input = Path.Combine(folder, "lines.txt"), output = Path.Combine(folder, "clusters.tsv");
            File.WriteAllLines(input, new[] { "A b c d", "a b c e", "a b e f", "x y z" });
            ClusteringWorker worker = new ClusteringWorker();

            worker.SetInstruction(Guid.NewGuid(), new ClusteringInstruction { InputFile = input, OutputFile = output, Threshold = 0.6 }.Serialize().ToString(), "Test", "Cluster");
            worker.DoWork();
            // The expected clusters fit likeness as shared words over all distinct words, case
            // ignored: lines one and two share 3 of 5, 0.6, as do two and three, while one and
            // three share 2 of 6; so one joins three only through two, and the fourth shares
            // nothing. Clusters are numbered from 1 by first line.
            Assert.Equal(new[] { "1\tA b c d", "1\ta b c e", "1\ta b e f", "2\tx y z" }, File.ReadAllLines(output));

            worker.SetInstruction(Guid.NewGuid(), new ClusteringInstruction { InputFile = input, OutputFile = output, Threshold = 0.61 }.Serialize().ToString(), "Test", "Cluster");
            worker.DoWork();
            // At 0.61 no pair reaches the threshold, so each line stands alone: four clusters.
            Assert.Equal(4, ((ClusteringOutput)worker.Output).ClusterCount);
        }

        [Fact]
        public void MailWithItsAttachmentReachesTheSmtpServer()
        {
            string attachment = Path.Combine(TestStore.NewFolder(), "clusters.tsv");
            File.WriteAllText(attachment, "1\tSmith, J.");
            string error = null;
            EmailWorker worker = new EmailWorker();
            worker.WorkerErredEvent += (ticket, type, instruction, message, isFatal) => error = message;

            using (SmtpServer server = new SmtpServer())
            {
                worker.SetInstruction(Guid.NewGuid(), new EmailInstruction {
                    To = "librarian@localhost; ops@localhost", Subject = "Clusters", Body = "Attached.", AttachmentFile = attachment }.Serialize().ToString(), "Test", "Mail");
                worker.DoWork();

                Assert.Null(error);
                string mail = server.WaitForMail();
                // The To list is split on ';', and both recipients appear in the header the server
                // adds with the envelope recipients.
                Assert.Contains("X-RcptTo: librarian@localhost, ops@localhost", mail);
                Assert.Contains("Subject: Clusters", mail);
                Assert.Contains("filename=clusters.tsv", mail);
                // The attachment's 11 bytes encode to 16 Base64 characters on one line, so the
                // text is found whole in the message.
                Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("1\tSmith, J.")), mail);
            }
        }
    }
}
