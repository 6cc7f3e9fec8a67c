/*
 * Builds a table of four worker instances the first time Workers is read, keyed by each worker's
 * ComponentType name, so a caller can find the worker for a workflow component by that component's
 * class name.
 */
using System;
using System.Collections.Generic;
using DO.Workflows;
namespace BLL.Workers {
    public static class ManualWorkersRegister {
        static private Dictionary<string, IWorker> workers;

        static private void InitWorkers() {
            workers = new Dictionary<string, IWorker>();
            Type t = typeof(BLL.Clustering.ClusteringWorker);
            IWorker worker = (IWorker)Activator.CreateInstance(t);
            // Dictionary.Add throws if two workers report the same ComponentType name.
            workers.Add(worker.ComponentType.Name, worker);

            t = typeof(BLL.Workflows.ManualStartWorker);
            worker = (IWorker)Activator.CreateInstance(t);
            workers.Add(worker.ComponentType.Name, worker);

            t = typeof(BLL.Workflows.EmailWorker);
            worker = (IWorker)Activator.CreateInstance(t);
            workers.Add(worker.ComponentType.Name, worker);

            t = typeof(BLL.ETL.CitationParserWorker);
            worker = (IWorker)Activator.CreateInstance(t);
            workers.Add(worker.ComponentType.Name, worker);

        }

        static public Dictionary<string, IWorker> Workers {
            get {
                // The table is filled only on this first read; later reads return the same
                // instances, so callers share one worker object per type.
                if (workers == null)
                    InitWorkers();
                return workers;
            }
        }
    }
}
