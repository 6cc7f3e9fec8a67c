using System;
using System.Collections.Generic;
using System.Linq;

namespace BLL.Workflows
{
    /// <summary>The component types a design may use, keyed by class name.</summary>
    public static class ComponentsRegister
    {
        public static readonly Dictionary<string, Type> ComponentTypes = new Type[] {
            typeof(ManualStartTrigger), typeof(EmailComponent),
            typeof(BLL.ETL.CitationParserComponent), typeof(BLL.Clustering.ClusteringComponent)
        }.ToDictionary(t => t.Name);
    }
}
