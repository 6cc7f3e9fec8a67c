/*
 * Runs a workflow on the calling thread through ManualWorkflowAgent, using either a given design
 * or one loaded by its ID, and discards the per-component results.
 */
using System;
using DO.Workflows;
using BLL.Workflows;

namespace BLL.Workers {
    public class WorkflowManualTester {
        public static void RunWorkflow(Guid workflowID) {
            WorkflowDesign wfDesign = WorkflowManager.GetWorkflow(workflowID);
            ManualWorkflowAgent agent = new ManualWorkflowAgent(wfDesign);

            agent.Run();

        }

        public static void RunWorkflow(WorkflowDesign wfDesign) {
            
            ManualWorkflowAgent agent = new ManualWorkflowAgent(wfDesign);
            agent.Run();

        }
    }
}
