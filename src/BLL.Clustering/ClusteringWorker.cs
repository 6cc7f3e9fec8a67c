using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using DO.Workflows;
using BLL.Workflows;

namespace BLL.Clustering
{
    public class ClusteringComponent : WorkflowComponentBase
    {
        public ClusteringComponent()
        {
            Instruction = new ClusteringInstruction();
            Output = new ClusteringOutput();
        }
    }

    public class ClusteringInstruction : InstructionBase
    {
        public string InputFile { get; set; }
        public string OutputFile { get; set; }
        /// <summary>The least Jaccard similarity of two lines' word sets that puts them in one cluster.</summary>
        public double Threshold { get; set; }
    }

    public class ClusteringOutput : ResultBase
    {
        public string OutputFile { get; set; }
        public int ClusterCount { get; set; }
    }

    /// <summary>
    /// Groups the input's lines: two lines whose lower-cased word sets have a Jaccard similarity of
    /// at least Threshold share a cluster, and so do lines linked through others. Writes each line
    /// prefixed with its cluster number and a tab, clusters numbered in order of first appearance.
    /// </summary>
    public class ClusteringWorker : WorkerBase<ClusteringComponent, ClusteringInstruction, ClusteringOutput>
    {
        protected override void Work()
        {
            List<string> tmpLines = File.ReadAllLines(Instruction.InputFile).Where(l => l.Trim().Length > 0).ToList();
            List<HashSet<string>> tmpWords = tmpLines.Select(l => new HashSet<string>(
                Regex.Split(l.ToLowerInvariant(), @"\W+").Where(w => w.Length > 0))).ToList();

            int[] tmpParents = Enumerable.Range(0, tmpLines.Count).ToArray();
            for (int i = 0; i < tmpLines.Count; i++)
                for (int j = i + 1; j < tmpLines.Count; j++)
                    if (Jaccard(tmpWords[i], tmpWords[j]) >= Instruction.Threshold)
                        tmpParents[Root(tmpParents, i)] = Root(tmpParents, j);

            Dictionary<int, int> tmpClusterNumbers = new Dictionary<int, int>();
            List<string> tmpRecords = new List<string>();
            for (int i = 0; i < tmpLines.Count; i++)
            {
                int tmpRoot = Root(tmpParents, i);
                if (!tmpClusterNumbers.ContainsKey(tmpRoot)) tmpClusterNumbers.Add(tmpRoot, tmpClusterNumbers.Count + 1);
                tmpRecords.Add(tmpClusterNumbers[tmpRoot] + "\t" + tmpLines[i]);
            }
            File.WriteAllLines(Instruction.OutputFile, tmpRecords);
            Result.OutputFile = Instruction.OutputFile;
            Result.ClusterCount = tmpClusterNumbers.Count;
            ReportStatus(string.Format("{0} lines in {1} clusters", tmpLines.Count, Result.ClusterCount), 100);
        }

        private static int Root(int[] parents, int i)
        {
            while (parents[i] != i) i = parents[i];
            return i;
        }

        private static double Jaccard(HashSet<string> a, HashSet<string> b)
        {
            int tmpShared = a.Count(b.Contains);
            int tmpAll = a.Count + b.Count - tmpShared;
            return tmpAll == 0 ? 1 : (double)tmpShared / tmpAll;
        }
    }
}
