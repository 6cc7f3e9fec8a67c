using System;

using DO.Workflows;

namespace BLL.Workflows
{
    /// <summary>
    /// Starts a workflow when a person sets its NextRunTime. After a firing the workflow service
    /// sets LastRunTime to that time and NextRunTime to that time plus Span, so a zero Span fires
    /// once and a positive one repeats.
    /// </summary>
    public class ManualStartTrigger : WorkflowTrigger
    {
        public ManualStartTrigger()
        {
            Instruction = new ManualStartTriggerInstruction();
            Output = new ManualStartTriggerOutput();
        }

        public override bool CanRun()
        {
            WorkflowTriggerInstructionBase tmpInstruction = (WorkflowTriggerInstructionBase)Instruction;
            return Enabled && tmpInstruction.NextRunTime > tmpInstruction.LastRunTime;
        }

        public override ResultBase[] ProcessTrigger(ref WorkflowTriggerInstructionBase instruction)
        {
            DateTime tmpNow = DateTime.Now;
            if (instruction.NextRunTime > tmpNow) return null;
            return new ResultBase[] { new ManualStartTriggerOutput { StartTime = tmpNow } };
        }
    }

    public class ManualStartTriggerInstruction : WorkflowTriggerInstructionBase
    {
    }

    public class ManualStartTriggerOutput : ResultBase
    {
        public DateTime StartTime { get; set; }
    }

    /// <summary>Runs the trigger in a manual run: its output is the time it ran.</summary>
    public class ManualStartWorker : WorkerBase<ManualStartTrigger, ManualStartTriggerInstruction, ManualStartTriggerOutput>
    {
        protected override void Work()
        {
            Result.StartTime = DateTime.Now;
            ReportStatus("Started at " + Result.StartTime.ToString("s"), 100);
        }
    }
}
