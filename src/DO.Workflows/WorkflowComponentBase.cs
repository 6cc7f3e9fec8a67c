using System;
using System.Collections.Generic;

namespace DO.Workflows
{
    /// <summary>
    /// A step of a workflow design. Each component class sets an instruction and an output of its
    /// own types when it is created.
    /// </summary>
    public abstract class WorkflowComponentBase
    {
        public Guid ComponentID { get; set; }
        public string ComponentName { get; set; }
        public bool Enabled { get; set; }
        /// <summary>IDs of the upstream components: those with a connector pointing at this one.</summary>
        public List<Guid> Dependencies { get; set; }
        public InstructionBase Instruction { get; set; }
        public ResultBase Output { get; set; }
    }

    /// <summary>The component that starts a workflow; it has no job of its own.</summary>
    public abstract class WorkflowTrigger : WorkflowComponentBase
    {
        public abstract bool CanRun();

        /// <summary>Returns one output for each run to start, or null when the trigger does not fire.</summary>
        public abstract ResultBase[] ProcessTrigger(ref WorkflowTriggerInstructionBase instruction);
    }
}
