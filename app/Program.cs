using System;

using BLL.Workers;

namespace WorkflowHost
{
    /// <summary>
    /// With no arguments, runs the workflow service and the job dispatcher until Enter is pressed;
    /// with "run WORKFLOW-ID", runs that workflow once, here and now, without them.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "run")
            {
                WorkflowManualTester.RunWorkflow(Guid.Parse(args[1]));
                Console.WriteLine("Workflow run finished.");
                return 0;
            }
            if (args.Length > 0)
            {
                Console.Error.WriteLine("usage: WorkflowHost.exe [run WORKFLOW-ID]");
                return 2;
            }

            WorkflowService tmpWorkflowService = new WorkflowService();
            JobDispatcherService tmpDispatcher = new JobDispatcherService();
            tmpWorkflowService.Start();
            tmpDispatcher.Start();
            Console.WriteLine("Workflow service and job dispatcher running. Press Enter to stop.");
            Console.ReadLine();
            tmpWorkflowService.Stop();
            tmpDispatcher.Stop();
            return 0;
        }
    }
}
