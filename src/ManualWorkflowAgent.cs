/*
 * Runs a workflow design synchronously on the calling thread, one component at a time and in
 * dependency order. Each pass starts the first unfinished component whose dependencies all have
 * results: it maps its parents' outputs into its instruction, runs it on the registered worker and
 * stores the output by component ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DO.Workflows;

namespace BLL.Workers {
    public class ManualWorkflowAgent {
        private readonly WorkflowDesign _WfDesign;
        public ManualWorkflowAgent(WorkflowDesign wfDesign) {
            _WfDesign = wfDesign;

        }

        public Dictionary<Guid, ResultBase> Run() {
            Dictionary<Guid, ResultBase> outputResults = new Dictionary<Guid, ResultBase>();
            int i = 0;

            // Each pass starts at most one component, and passes are capped at the component
            // count, so when no exception occurs a design of n components always makes exactly n
            // passes. A component whose dependencies never finish is left out of the result.
            while (outputResults.Count < _WfDesign.Components.Count) {


                i++;
                foreach (WorkflowComponentBase component in _WfDesign.Components.Values) {
                    if (outputResults.ContainsKey(component.ComponentID))
                        continue;
                    // After a start, the break makes the next pass rescan from the first
                    // component, so the new output can make an earlier component ready.
                    if (CanStart(component, outputResults)) {
                        InstructionBase instruction = ComputeInstructionForJob(_WfDesign, component, outputResults);
                        component.Instruction = instruction;
                        ResultBase output = StartJob(component);
                        outputResults.Add(component.ComponentID, output);
                        break;
                    }

                }
                // The pause also follows the last pass, so n components take at least n times five
                // seconds.
                System.Threading.Thread.Sleep(5000);
                if (i >= _WfDesign.Components.Count)
                    break;

            }

            return outputResults;
        }

        private bool CanStart(WorkflowComponentBase component, Dictionary<Guid, ResultBase> outputs) {
            // Dependencies {A, B} with only A done count one of two, so this returns false.
            if (component.Dependencies == null || component.Dependencies.Count == 0)
                return true;
            int met = 0;
            foreach (Guid depComponentid in component.Dependencies) {
                if (outputs.ContainsKey(depComponentid))
                    met++;
            }

            if (met == component.Dependencies.Count)
                return true;

            return false;

        }


        private ResultBase StartJob(WorkflowComponentBase wfComponent) {
            // The worker is chosen by the component's runtime class name, which must equal the
            // ComponentType name that a registered worker reported.
            string icType = wfComponent.GetType().Name;
            if (ManualWorkersRegister.Workers != null && ManualWorkersRegister.Workers.ContainsKey(icType)) {
                IWorker w = ManualWorkersRegister.Workers[icType];

                w.SetInstruction(Guid.NewGuid(), wfComponent.Instruction.Serialize().ToString(), _WfDesign.WorkflowName, wfComponent.ComponentName);
                w.DoWork();

                return w.Output;
            }
            else
                throw new Exception("Unable to handle work for " + icType);

        }

        private InstructionBase ComputeInstructionForJob(WorkflowDesign wfDesign, WorkflowComponentBase wfComponent, Dictionary<Guid, ResultBase> outputs) {
            InstructionBase inst = wfComponent.Instruction;
            // Parents are the sources of any success or failure connector that targets this
            // component, each listed once.
            List<WorkflowComponentBase> parents = new List<WorkflowComponentBase>();
            if (wfDesign.SuccessConnectors != null && wfDesign.SuccessConnectors.Count > 0) {
                foreach (Guid srcComponentid in wfDesign.SuccessConnectors.Keys) {
                    if (wfDesign.SuccessConnectors[srcComponentid].Contains(wfComponent.ComponentID)) {
                        WorkflowComponentBase srcComp = wfDesign.Components[srcComponentid];
                        if (!parents.Contains(srcComp))
                            parents.Add(srcComp);
                    }
                }
            }

            if (wfDesign.FailureConnectors != null && wfDesign.FailureConnectors.Count > 0) {
                foreach (Guid srcComponentid in wfDesign.FailureConnectors.Keys) {
                    if (wfDesign.FailureConnectors[srcComponentid].Contains(wfComponent.ComponentID)) {
                        WorkflowComponentBase srcComp = wfDesign.Components[srcComponentid];
                        if (!parents.Contains(srcComp))
                            parents.Add(srcComp);
                    }
                }
            }
            if (inst != null) {
                if (parents.Count > 0) {
                    foreach (WorkflowComponentBase wfDep in parents) {
                        // A parent's output is mapped in only when that parent has run and the
                        // design defines field mappings from it to this component.
                        if (wfDesign.DataPipeConverters != null &&
                            wfDesign.DataPipeConverters.ContainsKey(wfDep.ComponentID) &&
                            outputs.ContainsKey(wfDep.ComponentID) &&
                            wfDesign.DataPipeConverters[wfDep.ComponentID].ContainsKey(wfComponent.ComponentID)) {
                            ResultBase result = outputs[wfDep.ComponentID];

                            List<CodeFieldMapper> mappings = wfDesign.DataPipeConverters[wfDep.ComponentID][wfComponent.ComponentID];



                            BLL.Workflows.WorkflowManager.UpdateJobInstruction(ref inst, result, mappings.ToArray());
                        }
                    }

                }
                return inst;
            }
            else
                return null;
        }
    }
}
