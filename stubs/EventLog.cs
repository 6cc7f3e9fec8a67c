// Stand-in for the Windows Event Log (System.Diagnostics.EventLog): Mono's EventLog throws
// NotSupportedException on MaximumKilobytes. Compiled into the library, this class takes the place
// of Mono's (warning CS0436, silenced in the project file). Each log is a text file in the folder
// "EventLogs" beside the program, one line per entry: time, entry type, source and message,
// separated by tabs. Sources are registered in EventLogs/sources.txt, one "source<TAB>log" line each.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace System.Diagnostics
{
    internal class EventLog
    {
        private static readonly object _FileLock = new object();
        private static readonly string FOLDER = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EventLogs");
        private static readonly string SOURCES = Path.Combine(FOLDER, "sources.txt");

        private readonly string _LogFile;
        private readonly string _Source;
        private OverflowAction _OverflowAction = OverflowAction.OverwriteOlder;
        private int _RetentionDays = 7;

        public EventLog(string logName, string machineName, string source)
        {
            _LogFile = Path.Combine(FOLDER, logName + ".log");
            _Source = source;
            MaximumKilobytes = 512;
        }

        public long MaximumKilobytes { get; set; }

        public static bool SourceExists(string source)
        {
            lock (_FileLock)
                return File.Exists(SOURCES) && File.ReadAllLines(SOURCES).Any(l => l.Split('\t')[0] == source);
        }

        public static void CreateEventSource(string source, string logName)
        {
            lock (_FileLock)
            {
                Directory.CreateDirectory(FOLDER);
                File.AppendAllText(SOURCES, source + "\t" + logName + Environment.NewLine);
            }
        }

        public void ModifyOverflowPolicy(OverflowAction action, int retentionDays)
        {
            _OverflowAction = action;
            _RetentionDays = retentionDays;
        }

        /// <summary>
        /// Appends one entry. When it would take the file past MaximumKilobytes, the oldest entries
        /// make room: any of them under OverwriteAsNeeded, those older than the retention days under
        /// OverwriteOlder, none under DoNotOverwrite. Where not enough room is made, the entry is lost.
        /// </summary>
        public void WriteEntry(string message, EventLogEntryType type)
        {
            string tmpEntry = string.Join("\t", DateTime.Now.ToString("o"), type, _Source,
                message.Replace("\r", "").Replace("\n", " | ")) + Environment.NewLine;
            lock (_FileLock)
            {
                Directory.CreateDirectory(FOLDER);
                long tmpLimit = MaximumKilobytes * 1024;
                long tmpSize = (File.Exists(_LogFile) ? new FileInfo(_LogFile).Length : 0) + Encoding.UTF8.GetByteCount(tmpEntry);
                if (tmpSize > tmpLimit)
                {
                    DateTime tmpOverwriteBefore =
                        _OverflowAction == OverflowAction.OverwriteAsNeeded ? DateTime.MaxValue :
                        _OverflowAction == OverflowAction.OverwriteOlder ? DateTime.Now.AddDays(-_RetentionDays) : DateTime.MinValue;
                    var tmpEntries = File.ReadAllLines(_LogFile).Select(l => l + Environment.NewLine).ToList();
                    while (tmpSize > tmpLimit && tmpEntries.Count > 0 &&
                        DateTime.Parse(tmpEntries[0].Split('\t')[0], null, DateTimeStyles.RoundtripKind) < tmpOverwriteBefore)
                    {
                        tmpSize -= Encoding.UTF8.GetByteCount(tmpEntries[0]);
                        tmpEntries.RemoveAt(0);
                    }
                    if (tmpSize > tmpLimit) return;
                    File.WriteAllText(_LogFile, string.Concat(tmpEntries));
                }
                File.AppendAllText(_LogFile, tmpEntry);
            }
        }
    }
}
