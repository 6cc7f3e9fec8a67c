using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.Serialization;

using DO.Workflows;

namespace BLL.Workflows
{
    /// <summary>
    /// The store: the folder named by the "WorkflowStore" setting, relative to the program's folder.
    /// Workflow designs are XML files that people write in its folder "workflows"; runs, jobs, job
    /// instructions and job outputs are one XML file each, named by ID, in "runs", "jobs",
    /// "instructions" and "outputs". Every call holds one lock and reads the files afresh, so no two
    /// callers share a design.
    /// </summary>
    public static class WorkflowManager
    {
        private static readonly object _Lock = new object();

        public static List<WorkflowDesign> GetAllWorkflows()
        {
            lock (_Lock) return DesignFiles().Values.Select(ReadDesign).ToList();
        }

        public static WorkflowDesign GetWorkflow(Guid workflowID)
        {
            lock (_Lock) return GetAllWorkflows().First(d => d.WorkflowID == workflowID);
        }

        public static WorkflowDesign GetWorkflowByRun(Guid runID)
        {
            lock (_Lock) return GetWorkflow(Read<Run>("runs", runID).WorkflowID);
        }

        public static WorkflowComponentBase GetComponent(Guid componentID)
        {
            lock (_Lock) return GetAllWorkflows().SelectMany(d => d.Components.Values).First(c => c.ComponentID == componentID);
        }

        /// <summary>The design's trigger as the store holds it now, or null.</summary>
        public static WorkflowTrigger GetWorkflowTriggerByWorkflow(WorkflowDesign design)
        {
            lock (_Lock) return GetWorkflow(design.WorkflowID).Components.Values.OfType<WorkflowTrigger>().FirstOrDefault();
        }

        /// <summary>Writes the trigger's instruction back into its design file.</summary>
        public static void ResetWorkflowTrigger(WorkflowTrigger trigger)
        {
            lock (_Lock)
            {
                foreach (KeyValuePair<string, XElement> tmpFile in DesignFiles())
                {
                    XElement tmpComponent = tmpFile.Value.Elements("Component").FirstOrDefault(c => (Guid)c.Attribute("ID") == trigger.ComponentID);
                    if (tmpComponent == null) continue;
                    tmpComponent.RemoveNodes();
                    tmpComponent.Add(trigger.Instruction.Serialize());
                    tmpFile.Value.Save(tmpFile.Key);
                }
            }
        }

        public static void AddRun(Run run)
        {
            SaveRun(run);
        }

        public static void SaveRun(Run run)
        {
            lock (_Lock) Write("runs", run.RunID, run);
        }

        public static Run GetRunByJob(Guid jobID)
        {
            lock (_Lock) return Read<Run>("runs", GetJob(jobID).RunID);
        }

        public static void AddJob(Job job)
        {
            SaveJob(job);
        }

        public static void SaveJob(Job job)
        {
            lock (_Lock) Write("jobs", job.JobID, job);
        }

        public static Job GetJob(Guid jobID)
        {
            lock (_Lock) return Read<Job>("jobs", jobID);
        }

        /// <summary>
        /// Hands out, once, the jobs not yet received, cancelled or erred whose component type is
        /// named and whose dependency jobs have all finished.
        /// </summary>
        public static List<Job> CheckOutJobs(List<string> names)
        {
            lock (_Lock)
            {
                Dictionary<Guid, string> tmpTypes = GetAllWorkflows().SelectMany(d => d.Components.Values).ToDictionary(c => c.ComponentID, c => c.GetType().Name);
                Dictionary<Guid, Job> tmpJobs = AllJobs().ToDictionary(j => j.JobID);
                List<Job> tmpReady = tmpJobs.Values.Where(j => !j.ReceiveTime.HasValue && !j.Cancelled && !j.HasError &&
                    tmpTypes.ContainsKey(j.ComponentID) && names.Contains(tmpTypes[j.ComponentID]) &&
                    j.Dependencies.All(d => tmpJobs.ContainsKey(d) && tmpJobs[d].FinishTime.HasValue)).ToList();
                foreach (Job tmpJob in tmpReady)
                {
                    tmpJob.ReceiveTime = DateTime.Now;
                    SaveJob(tmpJob);
                }
                return tmpReady;
            }
        }

        /// <summary>Cancels the other jobs of the job's run not yet started nor cancelled; returns their IDs.</summary>
        public static List<Guid> DisableJob(Guid jobID)
        {
            lock (_Lock)
            {
                Guid tmpRunID = GetJob(jobID).RunID;
                List<Job> tmpRest = AllJobs().Where(j => j.RunID == tmpRunID && j.JobID != jobID && !j.StartTime.HasValue && !j.Cancelled).ToList();
                foreach (Job tmpJob in tmpRest)
                {
                    tmpJob.Cancelled = true;
                    SaveJob(tmpJob);
                }
                return tmpRest.Select(j => j.JobID).ToList();
            }
        }

        public static void SaveJobInstruction(InstructionBase instruction)
        {
            lock (_Lock) Write("instructions", instruction.JobTicketID, instruction);
        }

        public static void SaveJobOutput(ResultBase output)
        {
            lock (_Lock) Write("outputs", output.JobID, output);
        }

        /// <summary>The saved output of the run's job for the component, or null where the run has no such job.</summary>
        public static ResultBase GetJobOutputByComponent(Guid componentID, Guid runID)
        {
            lock (_Lock)
            {
                Job tmpJob = AllJobs().FirstOrDefault(j => j.RunID == runID && j.ComponentID == componentID);
                if (tmpJob == null) return null;
                return (ResultBase)Read(Path.Combine(Folder("outputs"), tmpJob.JobID + ".xml"), GetComponent(componentID).Output.GetType());
            }
        }

        /// <summary>
        /// Copies each mapped output property into its instruction property, converted to that
        /// property's type. A null output changes nothing.
        /// </summary>
        public static void UpdateJobInstruction(ref InstructionBase instruction, ResultBase output, CodeFieldMapper[] mappers)
        {
            if (output == null) return;
            lock (_Lock)
            {
                foreach (CodeFieldMapper tmpMapper in mappers)
                {
                    object tmpValue = output.GetType().GetProperty(tmpMapper.SourceProperty).GetValue(output, null);
                    PropertyInfo tmpTarget = instruction.GetType().GetProperty(tmpMapper.TargetProperty);
                    Type tmpType = Nullable.GetUnderlyingType(tmpTarget.PropertyType) ?? tmpTarget.PropertyType;
                    tmpTarget.SetValue(instruction, tmpValue == null ? null : Convert.ChangeType(tmpValue, tmpType, CultureInfo.InvariantCulture), null);
                }
            }
        }

        private static string Folder(string name)
        {
            string tmpFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["WorkflowStore"], name);
            Directory.CreateDirectory(tmpFolder);
            return tmpFolder;
        }

        private static void Write(string folder, Guid id, object value)
        {
            using (StreamWriter tmpWriter = new StreamWriter(Path.Combine(Folder(folder), id + ".xml")))
                new XmlSerializer(value.GetType()).Serialize(tmpWriter, value);
        }

        private static T Read<T>(string folder, Guid id)
        {
            return (T)Read(Path.Combine(Folder(folder), id + ".xml"), typeof(T));
        }

        private static object Read(string file, Type type)
        {
            using (StreamReader tmpReader = new StreamReader(file))
                return new XmlSerializer(type).Deserialize(tmpReader);
        }

        private static List<Job> AllJobs()
        {
            return Directory.GetFiles(Folder("jobs"), "*.xml").Select(f => (Job)Read(f, typeof(Job))).ToList();
        }

        /// <summary>The design files' root elements, keyed by path.</summary>
        private static Dictionary<string, XElement> DesignFiles()
        {
            return Directory.GetFiles(Folder("workflows"), "*.xml").ToDictionary(f => f, f => XElement.Load(f));
        }

        /// <summary>
        /// Reads a design file: a Workflow element (ID, Name, FailureNotifyEmailAddress) holding
        /// Variable (Name, Value), Component (Type, ID, Name, Enabled; its instruction inside),
        /// SuccessConnector and FailureConnector (From, To) and DataPipe (From, To, SourceProperty,
        /// TargetProperty) elements.
        /// </summary>
        private static WorkflowDesign ReadDesign(XElement root)
        {
            WorkflowDesign tmpDesign = new WorkflowDesign
            {
                WorkflowID = (Guid)root.Attribute("ID"),
                WorkflowName = (string)root.Attribute("Name"),
                FailureNotifyEmailAddress = (string)root.Attribute("FailureNotifyEmailAddress"),
                Vars = root.Elements("Variable").Select(v => new WorkflowVariable { Name = (string)v.Attribute("Name"), Value = (string)v.Attribute("Value") }).ToList(),
                Components = new Dictionary<Guid, WorkflowComponentBase>(),
                SuccessConnectors = ReadConnectors(root.Elements("SuccessConnector")),
                FailureConnectors = ReadConnectors(root.Elements("FailureConnector")),
                DataPipeConverters = root.Elements("DataPipe").GroupBy(p => (Guid)p.Attribute("From")).ToDictionary(g => g.Key,
                    g => g.GroupBy(p => (Guid)p.Attribute("To")).ToDictionary(t => t.Key,
                        t => t.Select(p => new CodeFieldMapper { SourceProperty = (string)p.Attribute("SourceProperty"), TargetProperty = (string)p.Attribute("TargetProperty") }).ToList()))
            };
            foreach (XElement tmpElement in root.Elements("Component"))
            {
                WorkflowComponentBase tmpComponent = (WorkflowComponentBase)Activator.CreateInstance(ComponentsRegister.ComponentTypes[(string)tmpElement.Attribute("Type")]);
                tmpComponent.ComponentID = (Guid)tmpElement.Attribute("ID");
                tmpComponent.ComponentName = (string)tmpElement.Attribute("Name");
                tmpComponent.Enabled = (bool)tmpElement.Attribute("Enabled");
                XElement tmpInstruction = tmpElement.Elements().FirstOrDefault();
                if (tmpInstruction != null)
                    tmpComponent.Instruction = (InstructionBase)new XmlSerializer(tmpComponent.Instruction.GetType()).Deserialize(tmpInstruction.CreateReader());
                tmpComponent.Dependencies = tmpDesign.SuccessConnectors.Concat(tmpDesign.FailureConnectors)
                    .Where(c => c.Value.Contains(tmpComponent.ComponentID)).Select(c => c.Key).Distinct().ToList();
                tmpDesign.Components.Add(tmpComponent.ComponentID, tmpComponent);
            }
            return tmpDesign;
        }

        private static Dictionary<Guid, List<Guid>> ReadConnectors(IEnumerable<XElement> connectors)
        {
            return connectors.GroupBy(c => (Guid)c.Attribute("From")).ToDictionary(g => g.Key, g => g.Select(c => (Guid)c.Attribute("To")).ToList());
        }
    }
}
