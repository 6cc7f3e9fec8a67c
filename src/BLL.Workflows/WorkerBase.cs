using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

using DO.Workflows;

namespace BLL.Workflows
{
    /// <summary>
    /// What every worker shares: reading the instruction, the events and the threading. A worker
    /// does its component's work in Work(), from Instruction into Result.
    /// </summary>
    public abstract class WorkerBase<TComponent, TInstruction, TOutput> : IWorker
        where TComponent : WorkflowComponentBase
        where TInstruction : InstructionBase
        where TOutput : ResultBase, new()
    {
        private Guid _TicketID;
        private string _WorkflowName;
        private string _ComponentName;

        protected TInstruction Instruction { get; private set; }
        protected TOutput Result { get; private set; }

        public event WorkerStarted WorkerStartedEvent;
        public event WorkerStatusChanged WorkerStatusChangedEvent;
        public event WorkerFinished WorkerFinishedEvent;
        public event WorkerHasError WorkerErredEvent;
        /// <summary>Nothing asks a worker to cancel, so it is never raised.</summary>
        public event WorkerCancelled WorkerCancelledEvent { add { } remove { } }

        public Type ComponentType
        {
            get { return typeof(TComponent); }
        }

        public ResultBase Output
        {
            get { return Result; }
        }

        public void SetInstruction(Guid ticketID, string instructionXml, string workflowName, string componentName)
        {
            _TicketID = ticketID;
            _WorkflowName = workflowName;
            _ComponentName = componentName;
            Instruction = (TInstruction)new XmlSerializer(typeof(TInstruction)).Deserialize(new StringReader(instructionXml));
            Result = new TOutput();
        }

        /// <summary>
        /// Raises started, does the work and raises finished with the output stamped with the job's
        /// ticket. An exception is reported as a fatal error, never thrown.
        /// </summary>
        public void DoWork()
        {
            try
            {
                if (WorkerStartedEvent != null) WorkerStartedEvent(_TicketID, this, GetType(), Instruction);
                Work();
                Result.JobID = _TicketID;
                if (WorkerFinishedEvent != null) WorkerFinishedEvent(_TicketID, GetType(), Instruction, Result);
            }
            catch (Exception tmpEx)
            {
                ReportError(tmpEx.Message, true);
            }
        }

        public void DoWorkAsync()
        {
            new Thread(DoWork) { IsBackground = true }.Start();
        }

        protected abstract void Work();

        protected void ReportStatus(string message, int percent)
        {
            if (WorkerStatusChangedEvent != null)
                WorkerStatusChangedEvent(_TicketID, GetType(), Instruction, _WorkflowName, _ComponentName, message, percent);
        }

        protected void ReportError(string error, bool isFatal)
        {
            if (WorkerErredEvent != null) WorkerErredEvent(_TicketID, GetType(), Instruction, error, isFatal);
        }
    }
}
