using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace DO.Workflows
{
    /// <summary>
    /// What a component's job is told to do. Instructions travel as XML written by XmlSerializer, so
    /// each property they carry has a public getter and setter.
    /// </summary>
    public abstract class InstructionBase
    {
        public Guid JobTicketID { get; set; }

        public XElement Serialize()
        {
            XDocument tmpDocument = new XDocument();
            using (XmlWriter tmpWriter = tmpDocument.CreateWriter())
                new XmlSerializer(GetType()).Serialize(tmpWriter, this);
            return tmpDocument.Root;
        }

        /// <summary>In each string property, replaces $(Name) by the value of the variable Name.</summary>
        public void BindToGlobalVariableValues(List<WorkflowVariable> vars)
        {
            foreach (PropertyInfo tmpProperty in GetType().GetProperties())
            {
                if (tmpProperty.PropertyType != typeof(string) || !tmpProperty.CanWrite) continue;
                string tmpValue = (string)tmpProperty.GetValue(this, null);
                if (tmpValue == null) continue;
                foreach (WorkflowVariable tmpVar in vars)
                    tmpValue = tmpValue.Replace("$(" + tmpVar.Name + ")", tmpVar.Value);
                tmpProperty.SetValue(this, tmpValue, null);
            }
        }
    }

    public abstract class WorkflowTriggerInstructionBase : InstructionBase
    {
        public DateTime LastRunTime { get; set; }
        public DateTime NextRunTime { get; set; }
        /// <summary>Time from one firing to the next; zero fires once.</summary>
        [XmlIgnore]
        public TimeSpan Span { get; set; }

        /// <summary>Span as the XML holds it, e.g. 00:15:00 (XmlSerializer cannot write a TimeSpan).</summary>
        [XmlElement("Span")]
        public string SpanText
        {
            get { return Span.ToString("c"); }
            set { Span = TimeSpan.Parse(value, CultureInfo.InvariantCulture); }
        }
    }

    /// <summary>What a component's job produced.</summary>
    public abstract class ResultBase
    {
        public Guid JobID { get; set; }
    }
}
