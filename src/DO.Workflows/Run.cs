using System;
using System.Collections.Generic;
using System.Threading;

namespace DO.Workflows
{
    /// <summary>One firing of a workflow.</summary>
    public class Run
    {
        public Guid RunID { get; set; }
        public Guid WorkflowID { get; set; }
        public DateTime SubmitTime { get; set; }
        public DateTime? ReceiveTime { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? FinishTime { get; set; }
        public List<WorkflowVariable> Variables { get; set; }
    }

    /// <summary>The work of one component in a run.</summary>
    public class Job
    {
        public Guid JobID { get; set; }
        public Guid RunID { get; set; }
        public Guid ComponentID { get; set; }
        /// <summary>IDs of the jobs that must finish before this one is checked out.</summary>
        public List<Guid> Dependencies { get; set; }
        public bool HasError { get; set; }
        public bool IsFirstJob { get; set; }
        public bool IsLastJob { get; set; }
        public bool Cancelled { get; set; }
        public ThreadPriority Priority { get; set; }
        public DateTime SubmissionTime { get; set; }
        public DateTime? ReceiveTime { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? FinishTime { get; set; }
    }
}
