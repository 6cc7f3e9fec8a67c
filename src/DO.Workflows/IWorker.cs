using System;

namespace DO.Workflows
{
    public delegate void WorkerStarted(Guid ticketID, IWorker workerReference, Type workerType, InstructionBase instructionBase);
    public delegate void WorkerStatusChanged(Guid ticketID, Type workerType, InstructionBase instructionBase, string workflowName, string componentName, string message, int percent);
    public delegate void WorkerFinished(Guid ticketID, Type workerType, InstructionBase instructionBase, ResultBase resultBase);
    public delegate void WorkerHasError(Guid ticketID, Type workerType, InstructionBase instructionBase, string error, bool isFatal);
    public delegate void WorkerCancelled(Guid ticketID, Type workerType, InstructionBase instructionBase);

    /// <summary>
    /// Does the work of one component type. A job's ticket ID is the job ID; every event carries it.
    /// </summary>
    public interface IWorker
    {
        /// <summary>The component class this worker runs; registries key workers on its short name.</summary>
        Type ComponentType { get; }
        ResultBase Output { get; }

        /// <summary>Reads the instruction from its XML, as written by InstructionBase.Serialize.</summary>
        void SetInstruction(Guid ticketID, string instructionXml, string workflowName, string componentName);
        void DoWork();
        void DoWorkAsync();

        event WorkerStarted WorkerStartedEvent;
        event WorkerStatusChanged WorkerStatusChangedEvent;
        event WorkerFinished WorkerFinishedEvent;
        event WorkerHasError WorkerErredEvent;
        event WorkerCancelled WorkerCancelledEvent;
    }
}
