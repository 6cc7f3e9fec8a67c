using System;
using System.Collections.Generic;

namespace DO.Workflows
{
    public class WorkflowDesign
    {
        public Guid WorkflowID { get; set; }
        public string WorkflowName { get; set; }
        /// <summary>Where a fatal job error is mailed; addresses separated by ',' or ';'.</summary>
        public string FailureNotifyEmailAddress { get; set; }
        public List<WorkflowVariable> Vars { get; set; }
        public Dictionary<Guid, WorkflowComponentBase> Components { get; set; }
        /// <summary>Key: a source component ID; value: the components it leads to.</summary>
        public Dictionary<Guid, List<Guid>> SuccessConnectors { get; set; }
        public Dictionary<Guid, List<Guid>> FailureConnectors { get; set; }
        /// <summary>Keys: the source component ID, then the target's; value: what is piped between them.</summary>
        public Dictionary<Guid, Dictionary<Guid, List<CodeFieldMapper>>> DataPipeConverters { get; set; }
    }

    /// <summary>A workflow variable, bound into instructions as $(Name).</summary>
    public class WorkflowVariable
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>Pipes the value of an upstream output property into a property of the instruction.</summary>
    public class CodeFieldMapper
    {
        public string SourceProperty { get; set; }
        public string TargetProperty { get; set; }
    }
}
