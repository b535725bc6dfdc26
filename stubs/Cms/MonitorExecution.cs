// Stand-in for the CMS framework's background execution (QuaraNo.Cms.MonitorExecution): runs a task's action on its own task.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraNo.Cms.MonitorExecution
{
    public class CmsMonitorExecutionTask
    {
        public string Identifier { get; set; }
        public TimeSpan MaxExecutionTime { get; set; }
        public Action Action { get; set; }
        public Action<Exception> Error { get; set; }
    }

    public interface ICmsMonitorExecutionService
    {
        void ExecuteAsync(CmsMonitorExecutionTask task);
    }

    public class CmsMonitorExecutionService : ICmsMonitorExecutionService
    {
        /// <summary>Starts the action and returns at once; an exception it throws goes to Error.</summary>
        public void ExecuteAsync(CmsMonitorExecutionTask task)
        {
            // The request's execution context (its HttpContext) must not flow into the background work.
            using (ExecutionContext.SuppressFlow())
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        task.Action();
                    }
                    catch (Exception ex)
                    {
                        task.Error?.Invoke(ex);
                    }
                }, TaskCreationOptions.LongRunning);
            }
        }
    }
}
