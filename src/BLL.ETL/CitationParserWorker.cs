/*
 * Turns a file of citations into a file of tab-separated fields. The component pairs the citation
 * instruction and output types; the worker reads the input file, matches each trimmed line against
 * a single pattern and collects the matches as records. Then it writes them and fills the output
 * with the file name and the counts of parsed and rejected lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using DO.Workflows;
using BLL.Workflows;

namespace BLL.ETL
{
    public class CitationParserComponent : WorkflowComponentBase
    {
        public CitationParserComponent()
        {
            Instruction = new CitationParserInstruction();
            Output = new CitationParserOutput();
        }
    }

    public class CitationParserInstruction : InstructionBase
    {
        public string InputFile { get; set; }
        public string OutputFile { get; set; }
    }

    public class CitationParserOutput : ResultBase
    {
        public string OutputFile { get; set; }
        public int CitationCount { get; set; }
        public int RejectedCount { get; set; }
    }

    /// <summary>
    /// Reads one citation a line, "Authors (Year). Title. Source.", and writes one tab-separated
    /// record a line: authors, year, title, source. A line that is not a citation is skipped and
    /// reported as a non-fatal error.
    /// </summary>
    public class CitationParserWorker : WorkerBase<CitationParserComponent, CitationParserInstruction, CitationParserOutput>
    {
        /// <summary>
        /// Lazy groups split at the first " (dddd). " and then at the first ". ", e.g. "Smith, J.
        /// (2001). On Things. Journal X." gives authors "Smith, J.", year 2001, title "On Things"
        /// and source "Journal X"; the line must end with a period.
        /// </summary>
        private static readonly Regex CITATION = new Regex(@"^(?<authors>.+?) \((?<year>\d{4})\)\. (?<title>.+?)\. (?<source>.+?)\.$");

        protected override void Work()
        {
            string[] tmpLines = File.ReadAllLines(Instruction.InputFile);
            List<string> tmpRecords = new List<string>();
            for (int i = 0; i < tmpLines.Length; i++)
            {
                string tmpLine = tmpLines[i].Trim();
                // Blank lines are neither parsed nor counted as rejected.
                if (tmpLine.Length == 0) continue;
                Match tmpMatch = CITATION.Match(tmpLine);
                if (tmpMatch.Success)
                {
                    tmpRecords.Add(string.Join("\t", tmpMatch.Groups["authors"].Value, tmpMatch.Groups["year"].Value,
                        tmpMatch.Groups["title"].Value, tmpMatch.Groups["source"].Value));
                }
                else
                {
                    Result.RejectedCount++;
                    // The number is 1-based and counts blank lines, so it matches the input file;
                    // as the error is not fatal, parsing goes on with the next line.
                    ReportError(string.Format("Line {0} is not a citation: {1}", i + 1, tmpLine), false);
                }
            }
            // Written even when every line was rejected, leaving an empty output file.
            File.WriteAllLines(Instruction.OutputFile, tmpRecords);
            Result.OutputFile = Instruction.OutputFile;
            Result.CitationCount = tmpRecords.Count;
            ReportStatus(string.Format("{0} citations parsed, {1} lines rejected", Result.CitationCount, Result.RejectedCount), 100);
        }
    }
}
